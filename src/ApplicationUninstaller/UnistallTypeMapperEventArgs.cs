/*
 * Carries the name of the process being waited for, as text that an event handler can read.
 */
using System;

namespace Alvario.Modules.Uninstall.ApplicationUninstaller
{
    public class UnistallTypeMapperEventArgs : EventArgs
    {
        public UnistallTypeMapperEventArgs(string waitedProcessName)
        {
            this.WaitedProcessName = waitedProcessName;
        }

        public string WaitedProcessName { get; set; }
    }
}
