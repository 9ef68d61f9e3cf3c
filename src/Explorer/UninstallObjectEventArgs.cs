/*
 * Carries no data: raising the event is the whole message.
 */
using System;

namespace Alvario.Modules.Uninstall.Explorer
{
    public class UninstallObjectEventArgs : EventArgs
    {
    }
}
