/*
 * Bundles two lists of rule items, patterns and specific folders, which the leftover collectors
 * take as their search rule; both lists stay settable.
 */
using System.Collections.Generic;

namespace Alvario.Modules.Uninstall.ApplicationLeftovers
{
    public class LeftoverSearchRule
    {
        public LeftoverSearchRule(List<LeftoverSearchRuleItem> patterns, List<LeftoverSearchRuleItem> specificFolders)
        {
            this.Patterns = patterns;
            this.SpecificFolders = specificFolders;
        }

        public List<LeftoverSearchRuleItem> Patterns { get; set; }

        public List<LeftoverSearchRuleItem> SpecificFolders { get; set; }
    }
}
