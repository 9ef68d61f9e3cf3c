/*
 * Collects leftovers on a worker task and returns them as one result. CollectLeftovers first asks
 * the subclass for each selected program's traces, through one shared
 * TraceApplicationsLeftoversManager. It then enumerates the subclass's pattern search. Every item
 * passes through Add, which keeps the first item seen for each Id. Exceptions raised inside are
 * caught there, so callers read the outcome from TaskResult rather than from the task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Alvario.Infrastructure.Uninstall.Interfaces;
using Alvario.Infrastructure.Uninstall.Leftovers;
using Alvario.Modules.Logging.Loggers;
using Alvario.Modules.Uninstall.Explorer;

namespace Alvario.Modules.Uninstall.ApplicationLeftovers
{
    /// <summary>
    /// What the file-system and registry collectors share: the traces of the selected programs
    /// first, then the search, each item once (by Id), and the outcome as a TaskResult.
    /// </summary>
    public abstract class Win32LeftoversCollectorBase : ILeftoversCollector
    {
        /// <summary>
        /// Returns at once. The token is checked only inside the work, so a cancellation that the
        /// work sees ends in a result marked Interrupted, not in a cancelled task.
        /// </summary>
        public Task<LeftoversCollectorResult> GetLeftovers(LeftoverSearchRule leftoversPatterns, List<IInstalledProgramModel> selectedInstalledProgramModels, CancellationToken cancellationToken)
        {
            return Task<LeftoversCollectorResult>.Factory.StartNew(() => this.CollectLeftovers(leftoversPatterns, selectedInstalledProgramModels, cancellationToken));
        }

        /// <summary>
        /// The traces of one program, as TraceApplicationsLeftoversManager gives them.
        /// </summary>
        protected abstract LeftoversCollectorResult GetTraces(TraceApplicationsLeftoversManager traceApplicationsLeftoversManager, IInstalledProgramModel installedProgramModel, CancellationToken cancellationToken);

        /// <summary>
        /// The items the rule finds, each carrying its program as LeftoverHolder.
        /// </summary>
        protected abstract IEnumerable<ILeftoverItemModel> Search(LeftoverSearchRule leftoversPatterns, CancellationToken cancellationToken);

        /// <summary>
        /// The first pattern whose regex matches the name, ignoring case; null where none does.
        /// </summary>
        protected static LeftoverSearchRuleItem FindRuleItem(IEnumerable<LeftoverSearchRuleItem> patterns, string name)
        {
            // Patterns are tried in order and may match anywhere in the name, so foo matches
            // MyFooTool. An invalid pattern throws, and CollectLeftovers reports that as Error.
            return patterns.FirstOrDefault(pattern => Regex.IsMatch(name, pattern.RuleItem, RegexOptions.IgnoreCase));
        }

        private LeftoversCollectorResult CollectLeftovers(LeftoverSearchRule leftoversPatterns, List<IInstalledProgramModel> selectedInstalledProgramModels, CancellationToken cancellationToken)
        {
            var result = new LeftoversCollectorResult();
            // Ids are compared ignoring case, so Ids A\b and a\B count as one item. Because traces
            // are added first, a traced item wins over a searched item with the same Id.
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (var traceApplicationsLeftoversManager = new TraceApplicationsLeftoversManager())
                {
                    foreach (var installedProgramModel in selectedInstalledProgramModels)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var traces = this.GetTraces(traceApplicationsLeftoversManager, installedProgramModel, cancellationToken);
                        // One program using traces is enough to flag the whole result, and that
                        // program's own model is flagged too.
                        if (traces.IsUsingTraces)
                        {
                            result.IsUsingTraces = true;
                            installedProgramModel.IsUsingTraces = true;
                        }

                        // The traced items carry their program already.
                        foreach (var leftoverItem in traces.Leftovers)
                        {
                            Add(result, ids, leftoverItem);
                        }
                    }
                }

                // The manager is already disposed at this point. The search is enumerated lazily,
                // so its work and its own token checks happen inside this loop.
                foreach (var leftoverItem in this.Search(leftoversPatterns, cancellationToken))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    Add(result, ids, leftoverItem);
                }

                result.TaskResult = TaskResult.Completed;
            }
            catch (OperationCanceledException)
            {
                // Items added before the cancellation or failure stay in the result, so the caller
                // gets a partial list with this outcome.
                result.TaskResult = TaskResult.Interrupted;
            }
            catch (Exception ex)
            {
                LoggersUm.Current.LogError("Cannot search leftovers.", ex);
                result.TaskResult = TaskResult.Error;
            }

            return result;
        }

        private static void Add(LeftoversCollectorResult result, HashSet<string> ids, ILeftoverItemModel leftoverItem)
        {
            if (ids.Add(leftoverItem.Id))
            {
                result.Leftovers.Add(leftoverItem);
            }
        }
    }
}
