using Alvario.Infrastructure.Uninstall.Interfaces;

namespace Alvario.Modules.Uninstall.Explorer
{
    /// <summary>
    /// The explorer that the host's parts share: one per container.
    /// </summary>
    public class CommonInstalledProgramsExplorer : InstalledProgramsExplorer, ICommonInstalledProgramsExplorer
    {
    }
}
