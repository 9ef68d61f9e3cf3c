/*
 * Stage reported by an explorer event; None, zero, is the default.
 */
namespace Alvario.Infrastructure.Uninstall;

public enum ExplorerState
{
    None,
    GetInstalledProgramRangeCompleted,
    RemoveUninstallObjectRangeCompleted,
    ScanCompleted
}
