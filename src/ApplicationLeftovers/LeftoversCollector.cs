/*
 * Runs the file system and registry leftover searches on background tasks, both using the search
 * rule and the list of selected programs fixed at construction. Each call builds a fresh
 * collector, starts its search and blocks the worker thread on the inner task's Result, so the
 * returned task completes only once that search is done. The two calls share no state beyond those
 * two constructor values, so either may run without the other, in any order.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Alvario.Infrastructure.Uninstall.Interfaces;

namespace Alvario.Modules.Uninstall.ApplicationLeftovers
{
    public class LeftoversCollector
    {
        private readonly LeftoverSearchRule leftoverSearchRule;
        private readonly List<IInstalledProgramModel> selectedInstalledProgramModel;

        public LeftoversCollector(LeftoverSearchRule leftoverSearchRule, List<IInstalledProgramModel> selectedInstalledProgramModel)
        {
            // Both arguments are required; a null throws here instead of failing later inside a
            // background task.
            this.leftoverSearchRule = leftoverSearchRule ?? throw new ArgumentNullException(nameof(leftoverSearchRule), $"{nameof(leftoverSearchRule)} cannot be null.");
            this.selectedInstalledProgramModel = selectedInstalledProgramModel ?? throw new ArgumentNullException(nameof(selectedInstalledProgramModel), $"{nameof(selectedInstalledProgramModel)} cannot be null.");
        }

        public Task<LeftoversCollectorResult> GetFileSystemLeftovers(CancellationToken cancellationToken)
        {
            return Task<LeftoversCollectorResult>.Factory.StartNew(() => {
                var win32FileSystemLeftoversCollector = new Win32FileSystemLeftoversCollector();
                // Result rethrows an inner failure wrapped in an AggregateException, which then
                // faults the outer task.
                return win32FileSystemLeftoversCollector.GetLeftovers(this.leftoverSearchRule, this.selectedInstalledProgramModel, cancellationToken).Result;
            });
        }

        public Task<LeftoversCollectorResult> GetRegistryLeftovers(CancellationToken cancellationToken)
        {
            return Task<LeftoversCollectorResult>.Factory.StartNew(() =>
            {
                var win32RegistryLeftoversCollector = new Win32RegistryLeftoversCollector();
                return win32RegistryLeftoversCollector.GetLeftovers(this.leftoverSearchRule, this.selectedInstalledProgramModel, cancellationToken).Result;
            });
        }
    }
}
