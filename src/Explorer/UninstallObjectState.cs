/*
 * States of an uninstall object; None is zero, so it is the default.
 */
namespace Alvario.Modules.Uninstall.Explorer
{
    public enum UninstallObjectState
    {
        None = 0,
        Uninstalling = 1,
        Cancel = 2,
        Complicated = 4
    }
}
