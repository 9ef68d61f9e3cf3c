/*
 * Builds the leftovers tree shown for each program. InitializeApplicationsRoot makes one root per
 * installed program. Each fill method then gives every root that has matching leftovers a "File
 * system" or "Registry" group. Both fills share FillTreeView, which nests each node under the
 * nearest folder or key among the same program's leftovers, or directly in the group when there is
 * none. Roots must be initialized first; until then fills return nothing. Groups are attached
 * through the UI dispatcher, and a root's Count and Size add up over both fills.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using Alvario.Common.DispatherUtilities;
using Alvario.Infrastructure.Uninstall.Interfaces;
using Alvario.Infrastructure.Uninstall.Leftovers;

namespace Alvario.Modules.Uninstall.ProgramLeftovers
{
    /// <summary>
    /// Keeps one root per program and fills each with a file-system group and a registry group of
    /// the leftovers found for it.
    /// </summary>
    public class TreeViewLeftoversManager
    {
        /// <summary>
        /// Both separators count, so backslash paths, registry paths and slash paths all climb the
        /// same way in ParentPath.
        /// </summary>
        private static readonly char[] Separators = { '\\', '/' };

        private readonly List<IInstalledProgramViewModel> installedProgramViewModels;

        /// <summary>
        /// Empty until InitializeApplicationsRoot replaces it. Each later call makes new roots and
        /// drops any groups added to the old ones.
        /// </summary>
        private List<ApplicationRootLeftoverHierarchicalModel> applicationsRoot = new List<ApplicationRootLeftoverHierarchicalModel>();

        public TreeViewLeftoversManager(List<IInstalledProgramViewModel> installedProgramViewModels)
        {
            this.installedProgramViewModels = installedProgramViewModels;
        }

        public List<ApplicationRootLeftoverHierarchicalModel> InitializeApplicationsRoot()
        {
            this.applicationsRoot = this.installedProgramViewModels.Select(program => new ApplicationRootLeftoverHierarchicalModel(program)).ToList();
            return this.applicationsRoot;
        }

        public List<ApplicationRootLeftoverHierarchicalModel> CurrentTreeViewItems() => this.applicationsRoot;

        public ILeftoverItemHierarchicalModel LeftoversModelFromApplication(IInstalledProgramViewModel installedProgramViewModel)
        {
            return this.applicationsRoot.FirstOrDefault(root => root.InstalledApplicationViewModel == installedProgramViewModel);
        }

        public IInstalledProgramViewModel ApplicationFromLeftoversModel(ILeftoverItemHierarchicalModel leftoverItemHierarchicalModel)
        {
            return this.applicationsRoot.FirstOrDefault(root => root == leftoverItemHierarchicalModel)?.InstalledApplicationViewModel;
        }

        public List<ApplicationRootLeftoverHierarchicalModel> FillTreeViewForFileSystem(List<ILeftoverItemModel> leftovers)
        {
            // The disk is checked at fill time. A path that is not an existing directory,
            // including one that is already gone, counts as a File and so gets a size below.
            return this.FillTreeView(
                leftovers,
                TrashType.FileSystem,
                "File system",
                item => Directory.Exists(item.Path) ? TrashType.Folder : TrashType.File);
        }

        public List<ApplicationRootLeftoverHierarchicalModel> FillTreeViewForRegistry(List<ILeftoverItemModel> leftovers)
        {
            // A leftover without a value name is a key, which can hold other nodes; one with a
            // value name is a value.
            return this.FillTreeView(
                leftovers,
                TrashType.Registry,
                "Registry",
                item => string.IsNullOrEmpty(item.ValueName) ? TrashType.RegistryKey : TrashType.RegistryValue);
        }

        private static string? ParentPath(string path)
        {
            var index = path.LastIndexOfAny(Separators);
            // Cuts at the last separator: "C:\A\B" gives "C:\A", then "C:", then null. "/tmp"
            // gives null, because a separator at index 0 is not a cut.
            return index > 0 ? path.Substring(0, index) : null;
        }

        private List<ApplicationRootLeftoverHierarchicalModel> FillTreeView(
            List<ILeftoverItemModel> leftovers,
            TrashType groupType,
            string groupName,
            Func<ILeftoverItemModel, TrashType> itemType)
        {
            var filledRoots = new List<ApplicationRootLeftoverHierarchicalModel>();

            foreach (var root in this.applicationsRoot)
            {
                // Leftovers belong to a program by reference to its model, so items whose holder
                // has no root land in no group.
                var items = leftovers.Where(item => item.LeftoverHolder == root.InstalledApplicationViewModel.InstalledProgramModel).ToList();
                if (items.Count == 0)
                {
                    // A program with no leftovers of this kind gets no group and is left out of
                    // the returned list.
                    continue;
                }

                var group = new LeftoverItemHierarchicalModel { Name = groupName, TrashType = groupType };
                var nodes = items.Select(item => new ProgramLeftoversHierarchicalModel(itemType(item), item)).ToList();

                // Folders and keys by path: the nodes that others nest under. Values are never parents.
                var parents = new Dictionary<string, ProgramLeftoversHierarchicalModel>(StringComparer.OrdinalIgnoreCase);
                foreach (var node in nodes.Where(node => string.IsNullOrEmpty(node.Id.ValueName)))
                {
                    parents[node.Id.Path] = node;
                }

                foreach (var node in nodes)
                {
                    if (node.TrashType == TrashType.File)
                    {
                        var file = new FileInfo(node.Id.Path);
                        // Only files get a size here; a file that no longer exists counts as 0.
                        node.Size = file.Exists ? file.Length : 0;
                    }

                    // A value starts at its own key, everything else at its parent.
                    var parentPath = string.IsNullOrEmpty(node.Id.ValueName) ? ParentPath(node.Id.Path) : node.Id.Path;
                    // Climbs until it finds the path of a known parent. With nodes "C:\App" and
                    // "C:\App\data\x.log", the log's "C:\App\data" is no node, so the log nests
                    // under "C:\App". A key starts at its parent, so it never nests under itself.
                    while (parentPath != null && !parents.ContainsKey(parentPath))
                    {
                        parentPath = ParentPath(parentPath);
                    }

                    if (parentPath == null)
                    {
                        // No ancestor among this program's leftovers, so the node sits directly in
                        // the group.
                        group.AddChild(node);
                    }
                    else
                    {
                        parents[parentPath].AddChild(node);
                    }
                }

                // Runs once all children are in place, before the group's Count and Size are read
                // below.
                group.Initialize();

                DispatcherHelper.Invoke(
                    DispatcherPriority.Normal,
                    () =>
                    {
                        root.AddChild(group);
                        group.Parent = root;
                        // Adds to totals that an earlier fill of the other group may already hold.
                        root.Count += group.Count;
                        root.Size += group.Size;
                        group.IsChecked = true;
                    },
                    true);

                filledRoots.Add(root);
            }

            return filledRoots;
        }
    }
}
