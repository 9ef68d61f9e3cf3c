/*
 * Supplies the registry side of the leftovers search. Traces come from the manager's registry
 * traces. The search checks each direct subkey of three software roots against the patterns and
 * yields matches lazily, as the caller enumerates.
 */
using System.Collections.Generic;
using System.Threading;
using Alvario.Common.RegistryUtilities;
using Alvario.Common.Uninstall.Leftovers;
using Alvario.Infrastructure.Uninstall.Interfaces;
using Alvario.Infrastructure.Uninstall.Leftovers;

namespace Alvario.Modules.Uninstall.ApplicationLeftovers
{
    /// <summary>
    /// Finds the traced keys and values, and the keys directly under the software keys whose name
    /// a pattern matches (the key alone).
    /// </summary>
    public class Win32RegistryLeftoversCollector : Win32LeftoversCollectorBase
    {
        private static readonly string[] SoftwareKeys =
        {
            @"HKEY_CURRENT_USER\Software",
            @"HKEY_LOCAL_MACHINE\SOFTWARE",
            @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node",
        };

        protected override LeftoversCollectorResult GetTraces(TraceApplicationsLeftoversManager traceApplicationsLeftoversManager, IInstalledProgramModel installedProgramModel, CancellationToken cancellationToken)
        {
            return traceApplicationsLeftoversManager.GetRegistryTraces(installedProgramModel, cancellationToken);
        }

        protected override IEnumerable<ILeftoverItemModel> Search(LeftoverSearchRule leftoversPatterns, CancellationToken cancellationToken)
        {
            foreach (var softwareKey in SoftwareKeys)
            {
                // GetKeyAndSubkey takes the name by ref and may change it. A copy is therefore
                // passed, and softwareKey keeps the full text for the item path.
                var keyName = softwareKey;
                string[] subKeyNames;
                using (var key = RegistryHelper.GetKeyAndSubkey(ref keyName).OpenSubKey(keyName))
                {
                    // A root that cannot be opened is skipped.
                    if (key == null)
                    {
                        continue;
                    }

                    // The names are copied out and the key is disposed before anything is yielded,
                    // so no key stays open between items.
                    subKeyNames = key.GetSubKeyNames();
                }

                foreach (var subKeyName in subKeyNames)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var ruleItem = FindRuleItem(leftoversPatterns.Patterns, subKeyName);
                    if (ruleItem != null)
                    {
                        // For example, root HKEY_CURRENT_USER\Software and subkey FooTool give
                        // HKEY_CURRENT_USER\Software\FooTool, held by the matching pattern's
                        // RuleHolder.
                        yield return new LeftoverItemModel($@"{softwareKey}\{subKeyName}", subKeyName, false, null) { LeftoverHolder = ruleItem.RuleHolder };
                    }
                }
            }
        }
    }
}
