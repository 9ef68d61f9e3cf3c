/*
 * Carries one ScanningInstalledProgramsExplorerEvent report: the stage reached, the session id of
 * the request, and the programs involved, stored as the list given.
 */
namespace Alvario.Infrastructure.Uninstall.EventArgs;

using System.Collections.Generic;

using Interfaces;

public class InstalledProgramsExplorerEventArgs : System.EventArgs
{
    public InstalledProgramsExplorerEventArgs(ExplorerState explorerState, int sesionId, List<IInstalledProgramModel> installedProgramModels)
    {
        this.ExplorerState = explorerState;
        this.SesionId = sesionId;
        this.InstalledProgramModels = installedProgramModels;
    }

    public ExplorerState ExplorerState { get; }

    public int SesionId { get; }

    public List<IInstalledProgramModel> InstalledProgramModels { get; }
}
