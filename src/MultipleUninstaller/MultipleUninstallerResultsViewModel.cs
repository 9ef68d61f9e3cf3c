/*
 * Summarises the outcome of a batch uninstall for a results view. The constructor splits the
 * leftover roots into two display lists, then computes totals from the programs flagged as removed
 * and from the checked leftovers found by walking the leftover trees. Each total is published
 * through change notification and also added to the user settings' running total. Both steps run
 * only from the constructor, so the totals are not recomputed when the inputs change later.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using Alvario.Infrastructure;
using Alvario.Infrastructure.Interfaces;
using Alvario.Infrastructure.Uninstall.Interfaces;
using Alvario.Modules.Uninstall.ProgramLeftovers;

namespace Alvario.Modules.Uninstall.MultipleUninstaller
{
    public class MultipleUninstallerResultsViewModel : ViewModelBase
    {
        private readonly ObservableCollection<ILeftoverItemHierarchicalModel> leftoversCollection;
        private readonly IUserSettings userSettings;
        private long totalCleanedSize;
        private int totalCleanedCount;
        private int totalApplicationsUninstalled;
        private List<IInstalledProgramViewModel> selectedForMultipleUninstall;

        public MultipleUninstallerResultsViewModel(List<IInstalledProgramViewModel> selectedForMultipleUninstall,
            ObservableCollection<ILeftoverItemHierarchicalModel> leftoversCollection,
            IUserSettings userSettings)
        {
            // Goes through the property setter, so a change notification fires. The field must be
            // set before InitializeTotalConstants reads it.
            this.SelectedForMultipleUninstall = selectedForMultipleUninstall;
            this.leftoversCollection = leftoversCollection;
            this.userSettings = userSettings;

            // Both initialisers read the fields assigned above. This call also creates the two
            // display collections, so the properties stay null until it runs.
            this.InitializeUninstalledApplications();
            this.InitializeTotalConstants();
        }

        public int TotalApplicationsUninstalled
        {
            get
            {
                return this.totalApplicationsUninstalled;
            }

            set
            {
                this.totalApplicationsUninstalled = value;
                this.RaisePropertyChanged(nameof(this.TotalApplicationsUninstalled));
            }
        }

        public long TotalCleanedSize
        {
            get
            {
                return this.totalCleanedSize;
            }

            set
            {
                this.totalCleanedSize = value;
                this.RaisePropertyChanged(nameof(this.TotalCleanedSize));
            }
        }

        public int TotalCleanedCount
        {
            get
            {
                return this.totalCleanedCount;
            }

            set
            {
                this.totalCleanedCount = value;
                this.RaisePropertyChanged(nameof(this.TotalCleanedCount));
            }
        }

        public List<IInstalledProgramViewModel> SelectedForMultipleUninstall
        {
            get
            {
                return this.selectedForMultipleUninstall;
            }

            set
            {
                this.selectedForMultipleUninstall = value;
                this.RaisePropertyChanged(nameof(this.SelectedForMultipleUninstall));
            }
        }

        public ObservableCollection<ILeftoverItemHierarchicalModel> UninstalledApplicationsFirst { get; set; }

        public ObservableCollection<ILeftoverItemHierarchicalModel> UninstalledApplicationsSecond { get; set; }

        private void InitializeTotalConstants()
        {
            // Only entries whose IsRemoved is set count as uninstalled. Programs whose removal did
            // not happen are left out of every total.
            var totalApplicationsUninstalled = this.selectedForMultipleUninstall.Count(item => item.IsRemoved);
            var flatLeftoversCollection = this.FlatLeftoversTree(this.leftoversCollection);
            var totalCleanedSize = this.selectedForMultipleUninstall.Where(item => item.IsRemoved).Sum(item => item.Size);
            // Only leaves (items with no children) add their Size, while the count below includes
            // checked items at any depth. Example: removed programs of 100 and 50 plus one checked
            // leaf of 10 give 160.
            totalCleanedSize += flatLeftoversCollection.Where(leftover => leftover.Children.Count == 0 && leftover.IsChecked == true).Sum(item => item.Size);
            var totalCleanedCount = flatLeftoversCollection.Count(leftover => leftover.IsChecked == true);

            this.TotalApplicationsUninstalled = totalApplicationsUninstalled;
            this.TotalCleanedCount = totalCleanedCount;
            this.TotalCleanedSize = totalCleanedSize;

            // With no settings object the persistent total is left unchanged. Otherwise each
            // construction adds this run's size to it again.
            if (this.userSettings != null)
            {
                this.userSettings.TotalCleaned += this.TotalCleanedSize;
            }
        }

        private void InitializeUninstalledApplications()
        {
            // Works on a snapshot copy, so the loop iterates over a list rather than the
            // collection passed in.
            var collection = this.leftoversCollection.ToList();
            this.UninstalledApplicationsFirst = new ObservableCollection<ILeftoverItemHierarchicalModel>();
            this.UninstalledApplicationsSecond = new ObservableCollection<ILeftoverItemHierarchicalModel>();
            int iteration = 0;
            foreach (var leftoverItemHierarchicalModel in collection)
            {
                // A root is kept unless it is an application root whose linked program exists and
                // was not removed. Any other root type is always kept.
                if (!(leftoverItemHierarchicalModel is ApplicationRootLeftoverHierarchicalModel applicationRootLeftoverHierarchicalModel) || applicationRootLeftoverHierarchicalModel.InstalledApplicationViewModel == null || applicationRootLeftoverHierarchicalModel.InstalledApplicationViewModel.IsRemoved)
                {
                    // The counter advances only for kept roots, so the first five kept roots go to
                    // the first list and the rest to the second. With seven kept roots, the lists
                    // hold five and two.
                    if (iteration < 5)
                    {
                        this.UninstalledApplicationsFirst.Add(leftoverItemHierarchicalModel);
                    }
                    else
                    {
                        this.UninstalledApplicationsSecond.Add(leftoverItemHierarchicalModel);
                    }

                    iteration++;
                }
            }
        }

        /// <summary>
        /// Walks breadth-first from the roots' children, so the top-level roots themselves are
        /// never returned.
        /// </summary>
        private ICollection<ILeftoverItemHierarchicalModel> FlatLeftoversTree(ICollection<ILeftoverItemHierarchicalModel> sourceCollection)
        {
            var items = new List<ILeftoverItemHierarchicalModel>();
            var queue = new Queue<ILeftoverItemHierarchicalModel>();
            foreach (var leftoverItem in sourceCollection.SelectMany(item => item.Children))
            {
                queue.Enqueue(leftoverItem);
            }

            while (queue.Count > 0)
            {
                var item = queue.Dequeue();
                foreach (var child in item.Children)
                {
                    queue.Enqueue(child);
                }

                // App, Initial and Files items are left out of the result, but their children were
                // already queued above, so their descendants are still visited.
                if ((item.TrashType == TrashType.App) || (item.TrashType == TrashType.Initial) || (item.TrashType == TrashType.Files))
                {
                    continue;
                }

                items.Add(item);
            }

            return items;
        }
    }
}
