/*
 * Stages of the uninstall process, each nonzero stage on its own bit.
 */
namespace Alvario.Modules.Uninstall.Explorer
{
    public enum UninstallProcessState
    {
        None = 0,
        Uninstall = 1,
        SearchLeftovers = 2,
        CleanLeftovers = 4
    }
}
