/*
 * Declares an asynchronous contract that takes a search rule and the selected installed programs
 * and produces a leftovers result, with support for cancellation.
 */
using Alvario.Infrastructure.Uninstall.Interfaces;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Alvario.Modules.Uninstall.ApplicationLeftovers
{
    public interface ILeftoversCollector
    {
        Task<LeftoversCollectorResult> GetLeftovers(
            LeftoverSearchRule leftoversPatterns,
            List<IInstalledProgramModel> selectedInstalledProgramModels,
            System.Threading.CancellationToken cancellationToken);
    }
}
