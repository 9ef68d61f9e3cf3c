/*
 * Pairs each of two events with a Raise method, so any holder of the interface can publish
 * explorer and uninstall-object notifications to subscribers.
 */
#region

using Alvario.Infrastructure.Uninstall.EventArgs;

using Alvario.Modules.Uninstall.Explorer;
using System;


#endregion

namespace Alvario.Modules.Uninstall.Common
{
    public interface IEventSource
    {
        event EventHandler<InstalledProgramsExplorerEventArgs> InstalledProgramsExplorerEvent;
        event EventHandler<UninstallObjectEventArgs> RemoveUninstallObjectEvent;

        void RaiseInstalledProgramsExplorerEvent(InstalledProgramsExplorerEventArgs args);
        void RaiseRemoveUninstallObjectEvent(UninstallObjectEventArgs args);
    }
}
