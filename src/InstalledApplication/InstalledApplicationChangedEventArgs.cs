using System;
using System.Collections.Generic;
using Alvario.Infrastructure.Uninstall.Interfaces;

namespace Alvario.Modules.Uninstall.InstalledApplication
{
    /// <summary>
    /// The programs of a batch run that were removed or relabelled.
    /// </summary>
    public class InstalledApplicationChangedEventArgs : EventArgs
    {
        public InstalledApplicationChangedEventArgs(Dictionary<IInstalledProgramViewModel, InstalledApplicationEventType> changedApplications)
        {
            this.ChangedApplications = changedApplications;
        }

        public Dictionary<IInstalledProgramViewModel, InstalledApplicationEventType> ChangedApplications { get; }
    }
}
