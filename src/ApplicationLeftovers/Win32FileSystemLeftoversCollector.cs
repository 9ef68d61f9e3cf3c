/*
 * Collects file-system leftovers in two ways: GetTraces hands the traced data to the manager, and
 * Search turns a rule set into items. Search yields each rule's specific folder with everything
 * inside it, then scans the top level of several special folders and keeps the entries whose name
 * FindRuleItem matches, skipping blacklisted and forbidden folders. Every item is untraced and
 * carries the program of the rule that found it. Search is an iterator, so the disk is walked only
 * as the caller enumerates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Alvario.Common.Uninstall.Leftovers;
using Alvario.Infrastructure.Uninstall.Interfaces;
using Alvario.Infrastructure.Uninstall.Leftovers;
using Alvario.Modules.Uninstall.Data;

namespace Alvario.Modules.Uninstall.ApplicationLeftovers
{
    /// <summary>
    /// Finds the traced files and folders, the programs' install folders, and the entries directly
    /// inside the special folders whose name a pattern matches. A folder found brings everything
    /// inside it.
    /// </summary>
    public class Win32FileSystemLeftoversCollector : Win32LeftoversCollectorBase
    {
        private static readonly Environment.SpecialFolder[] SearchedFolders =
        {
            Environment.SpecialFolder.ProgramFiles,
            Environment.SpecialFolder.ProgramFilesX86,
            Environment.SpecialFolder.CommonProgramFiles,
            Environment.SpecialFolder.ApplicationData,
            Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolder.CommonApplicationData,
            Environment.SpecialFolder.Programs,
            Environment.SpecialFolder.CommonPrograms,
        };

        protected override LeftoversCollectorResult GetTraces(TraceApplicationsLeftoversManager traceApplicationsLeftoversManager, IInstalledProgramModel installedProgramModel, CancellationToken cancellationToken)
        {
            return traceApplicationsLeftoversManager.GetFileSystemTraces(installedProgramModel, cancellationToken);
        }

        protected override IEnumerable<ILeftoverItemModel> Search(LeftoverSearchRule leftoversPatterns, CancellationToken cancellationToken)
        {
            foreach (var specificFolder in leftoversPatterns.SpecificFolders)
            {
                foreach (var leftoverItem in this.GetFolderItems(specificFolder.RuleItem, specificFolder.RuleHolder))
                {
                    yield return leftoverItem;
                }
            }

            var forbiddenToUninstallDirectoriesProvider = new ForbiddenToUninstallDirectoriesProvider();
            // GetFolderPath gives an empty string for a folder not present on the system, and two
            // special folders can resolve to one path, such as ProgramFiles and ProgramFilesX86 in
            // a 32-bit process; such folders are dropped or scanned once, ignoring case.
            var folders = SearchedFolders.Select(Environment.GetFolderPath)
                .Where(folder => !string.IsNullOrEmpty(folder) && Directory.Exists(folder))
                .Distinct(StringComparer.OrdinalIgnoreCase);
            foreach (var folder in folders)
            {
                // Only the top level is matched against the patterns; the token is checked before
                // each entry.
                foreach (var path in Directory.EnumerateFileSystemEntries(folder))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var ruleItem = FindRuleItem(leftoversPatterns.Patterns, Path.GetFileName(path));
                    // A blacklist fragment found anywhere in the full path, ignoring case, drops
                    // the entry.
                    if (ruleItem == null
                        || LeftoversConstants.BlackListFolders.Any(fragment => path.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        continue;
                    }

                    // A matched file is one item; a matched folder brings itself and all its
                    // contents unless the forbidden-folders provider rejects it, in which case
                    // nothing under it is yielded.
                    if (!Directory.Exists(path))
                    {
                        yield return this.CreateItem(path, ruleItem.RuleHolder);
                    }
                    else if (!forbiddenToUninstallDirectoriesProvider.IsFolderForbidden(path))
                    {
                        foreach (var leftoverItem in this.GetFolderItems(path, ruleItem.RuleHolder))
                        {
                            yield return leftoverItem;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The folder and everything inside it.
        /// </summary>
        private IEnumerable<ILeftoverItemModel> GetFolderItems(string folder, IInstalledProgramModel holder)
        {
            // The folder comes before its contents, at every depth.
            yield return this.CreateItem(folder, holder);
            foreach (var path in Directory.EnumerateFileSystemEntries(folder, "*", SearchOption.AllDirectories))
            {
                yield return this.CreateItem(path, holder);
            }
        }

        private ILeftoverItemModel CreateItem(string path, IInstalledProgramModel holder)
        {
            // Trimming trailing separators keeps GetFileName from returning an empty name for a
            // path ending in a separator.
            path = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return new LeftoverItemModel(path, Path.GetFileName(path), false, null) { LeftoverHolder = holder };
        }
    }
}
