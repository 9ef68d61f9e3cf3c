/*
 * Holds one rule text together with the installed program it belongs to. The debugger shows the
 * rule text, so lists of items read plainly while debugging.
 */
using System.Diagnostics;
using Alvario.Infrastructure.Uninstall.Interfaces;

namespace Alvario.Modules.Uninstall.ApplicationLeftovers
{
    [DebuggerDisplay("{RuleItem}")]
    public class LeftoverSearchRuleItem
    {
        public LeftoverSearchRuleItem(string ruleItem, IInstalledProgramModel ruleHolder)
        {
            this.RuleItem = ruleItem;
            this.RuleHolder = ruleHolder;
        }

        public IInstalledProgramModel RuleHolder { get; set; }

        public string RuleItem { get; set; }
    }
}
