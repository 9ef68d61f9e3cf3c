/*
 * Waiting and active states for uninstall, search and clean, then Completed.
 */
namespace Alvario.Infrastructure.Uninstall;

public enum ProgramUninstallerState
{
    WaitToUninstall,
    Uninstalling,
    WaitToSearch,
    Searching,
    WaitToClean,
    Cleaning,
    Completed
}
