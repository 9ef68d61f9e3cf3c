/*
 * Builds leftover search rules from installed program models: name and short-name text patterns,
 * plus the program's install folder when it qualifies. The list overload skips items labeled as
 * Windows updates and merges each program's single-program rule. It then removes duplicate folders
 * by exact path. Patterns are converted to whole-word regex strings and deduplicated, so the rule
 * returned holds regex text, not the raw names.
 */
using Alvario.Common.Uninstall.Leftovers;
using Alvario.Modules.Uninstall.Data;
using Alvario.Infrastructure.Uninstall.Interfaces;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Alvario.Modules.Uninstall.ApplicationLeftovers
{
    public class LeftoversPatternsManager
    {
        /// <summary>
        /// Appends patterns list for many installed programs cached leftovers search.
        /// </summary>
        public LeftoverSearchRule GetPatternsList(List<IInstalledProgramViewModel> selectedUninstalledApplications)
        {
            // Results from every selected program are collected in order, and duplicates are
            // removed only once, after all programs are merged.
            List<LeftoverSearchRuleItem> rulePatterns = new List<LeftoverSearchRuleItem>();
            List<LeftoverSearchRuleItem> ruleSpecificFolders = new List<LeftoverSearchRuleItem>();

            foreach(IInstalledProgramViewModel item in selectedUninstalledApplications)
            {
                // Items labeled as Windows updates contribute nothing, so a selection made only of
                // them gives a rule with two empty lists.
                if (item.Labels != Infrastructure.Uninstall.UninstallLabels.WindowsUpdates)
                {
                    LeftoverSearchRule singleRule = GetPatternsList(item.InstalledProgramModel);
                    rulePatterns.AddRange(singleRule.Patterns);
                    ruleSpecificFolders.AddRange(singleRule.SpecificFolders);
                }
            }
            LeftoverSearchRule rule = new LeftoverSearchRule(rulePatterns, ruleSpecificFolders);
            // Deduplicating after the merge means two programs with the same name give one
            // pattern, and the first item kept decides which program model it refers to.
            return ClearLeftoverSearchRuleItemDuplicates(rule);
        }

        /// <summary>
        /// Gets program leftovers search rule from a program model.
        /// </summary>
        public LeftoverSearchRule GetPatternsList(IInstalledProgramModel installedProgramModel)
        {
            List<LeftoverSearchRuleItem> rulePatterns = new List<LeftoverSearchRuleItem>();
            List<LeftoverSearchRuleItem> ruleSpecificFolders = new List<LeftoverSearchRuleItem>();

            // A null, empty or whitespace name adds no pattern.
            if (!string.IsNullOrWhiteSpace(installedProgramModel.Name))
            {
                rulePatterns.Add(new LeftoverSearchRuleItem(installedProgramModel.Name, installedProgramModel));
            }

            // The short name has no blank check here and is added only when the flag says no other
            // installed program has the same short name.
            if (!installedProgramModel.IsSameShortNameExistInInstalledPrograms)
            {
                rulePatterns.Add(new LeftoverSearchRuleItem(installedProgramModel.ShortName, installedProgramModel));
            }

            ForbiddenToUninstallDirectoriesProvider forbiddenToUninstallDirectoriesProvider = new ForbiddenToUninstallDirectoriesProvider();
            if (!string.IsNullOrEmpty(installedProgramModel.InstallLocation))
            {
                try
                {
                    // A relative location is resolved against the current directory, and an
                    // invalid path throws into the empty catch below, which leaves the folder list
                    // empty but keeps the patterns already added.
                    System.IO.DirectoryInfo directoryInfo = new System.IO.DirectoryInfo(System.IO.Path.GetFullPath(installedProgramModel.InstallLocation));

                    // The folder is added only if its name is not blank, the provider does not
                    // report it forbidden, and it exists when this runs.
                    if (!string.IsNullOrWhiteSpace(directoryInfo.Name))
                    {
                        if (!forbiddenToUninstallDirectoriesProvider.IsFolderForbidden(directoryInfo))
                        {
                            if (directoryInfo.Exists)
                            {
                                ruleSpecificFolders.Add(new LeftoverSearchRuleItem(directoryInfo.FullName, installedProgramModel));
                            }
                        }
                    }
                }
                catch 
                {
                }
            }
            return new LeftoverSearchRule(rulePatterns, ruleSpecificFolders);
        }

        /// <summary>
        /// Each pattern is wildcard-translated and then wrapped, so "Foo" becomes \bFoo(?!\w|-),
        /// which matches in "Foo Setup" but not in "Foobar", "MyFoo" or "Foo-Tools".
        /// </summary>
        private List<LeftoverSearchRuleItem> CleanPatternsDuplicates(LeftoverSearchRule leftoverSearchRule)
        {
            List<LeftoverSearchRuleItem> leftoverSearchRuleItems = new List<LeftoverSearchRuleItem>(leftoverSearchRule.Patterns);

            // Converting wildcards to regex patterns
            leftoverSearchRuleItems.ForEach(item => item.RuleItem = TranslateWildcardsToRegex(item.RuleItem));

            leftoverSearchRuleItems.ForEach(item => item.RuleItem = $@"\b{item.RuleItem}(?!\w|-)");

            // Removing duplicates
            return leftoverSearchRuleItems.GroupBy(item => item.RuleItem).Select(group => group.First()).ToList();
        }

        /// <summary>
        /// Paths are compared exactly and case-sensitively, so the same folder written with
        /// different casing stays twice.
        /// </summary>
        private List<LeftoverSearchRuleItem> CleanSpecificFoldersDuplicates(LeftoverSearchRule leftoverSearchRule)
        {
            return leftoverSearchRule.SpecificFolders
                .GroupBy(item => item.RuleItem)
                .Select(group => group.First())
                .ToList();
        }


        private LeftoverSearchRule ClearLeftoverSearchRuleItemDuplicates(LeftoverSearchRule leftoverSearchRule)
        {
            // The passed rule's lists are replaced, and that same object is returned rather than a
            // new one.
            leftoverSearchRule.SpecificFolders = CleanSpecificFoldersDuplicates(leftoverSearchRule);
            leftoverSearchRule.Patterns = CleanPatternsDuplicates(leftoverSearchRule);

            return leftoverSearchRule;
        }

        /// <summary>
        /// '?' becomes '.', '*' becomes '.*', and the listed metacharacters are escaped,
        /// e.g. "App (x86) 1.0" gives "App \(x86\) 1\.0".
        /// </summary>
        private string TranslateWildcardsToRegex(string s)
        {
            var sb = new StringBuilder();
            // Characters not listed, such as spaces and '-', are copied unchanged.
            foreach (var c in s)
                switch (c)
                {
                    case '?':
                        sb.Append(".");
                        break;
                    case '*':
                        sb.Append(".*");
                        break;
                    case '.':
                    case '(':
                    case ')':
                    case '[':
                    case ']':
                    case '{':
                    case '}':
                    case '+':
                    case '^':
                    case '$':
                    case '|':
                    case '\\':
                        sb.Append(@"\" + c.ToString());
                        break;
                    default:
                        sb.Append(c);
                        break;
                }
            return sb.ToString();
        }
    }
}
