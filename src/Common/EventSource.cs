/*
 * Relays two events. Each Raise method invokes its event synchronously on the caller's thread,
 * with this object as sender, and does nothing when no handler is attached.
 */
using System;
using Alvario.Infrastructure.Uninstall.EventArgs;
using Alvario.Modules.Uninstall.Explorer;

namespace Alvario.Modules.Uninstall.Common
{
    public class EventSource : IEventSource
    {
        public event EventHandler<InstalledProgramsExplorerEventArgs> InstalledProgramsExplorerEvent;

        public event EventHandler<UninstallObjectEventArgs> RemoveUninstallObjectEvent;

        public void RaiseInstalledProgramsExplorerEvent(InstalledProgramsExplorerEventArgs args)
        {
            // An exception thrown by a handler reaches the caller of the Raise method.
            InstalledProgramsExplorerEvent?.Invoke(this, args);
        }

        public void RaiseRemoveUninstallObjectEvent(UninstallObjectEventArgs args)
        {
            RemoveUninstallObjectEvent?.Invoke(this, args);
        }
    }
}
