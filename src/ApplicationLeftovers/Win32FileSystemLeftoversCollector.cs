using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Alvario.Infrastructure.Uninstall.Interfaces;

namespace Alvario.Modules.Uninstall.ApplicationLeftovers
{
    public class Win32FileSystemLeftoversCollector : ILeftoversCollector
    {
        public Task<LeftoversCollectorResult> GetLeftovers(LeftoverSearchRule leftoversPatterns, List<IInstalledProgramModel> selectedInstalledProgramModels, CancellationToken cancellationToken)
        {
            throw new NotImplementedException();
        }
    }
}
