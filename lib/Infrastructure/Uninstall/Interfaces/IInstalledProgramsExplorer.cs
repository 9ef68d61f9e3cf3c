namespace Alvario.Infrastructure.Uninstall.Interfaces;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using EventArgs;

/// <summary>
/// Finds the installed programs. Results come through the event, tagged with the session id.
/// </summary>
public interface IInstalledProgramsExplorer
{
    event EventHandler<InstalledProgramsExplorerEventArgs> ScanningInstalledProgramsExplorerEvent;

    Task GetInstalledPrograms(int sesionId);

    void RemoveUninstallObjectRangeFromListAndFile(int sesionId, List<IInstalledProgramModel> programs);
}
