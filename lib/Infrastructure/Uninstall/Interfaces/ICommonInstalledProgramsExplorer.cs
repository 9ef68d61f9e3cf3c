/*
 * Extends IInstalledProgramsExplorer without adding any member of its own.
 */
namespace Alvario.Infrastructure.Uninstall.Interfaces;

public interface ICommonInstalledProgramsExplorer : IInstalledProgramsExplorer
{
}
