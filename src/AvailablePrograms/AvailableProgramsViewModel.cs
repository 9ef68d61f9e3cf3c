using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Alvario.Common.DispatherUtilities;
using Alvario.Common.WeakEventHelper;
using Alvario.Infrastructure;
using Alvario.Infrastructure.Uninstall;
using Alvario.Infrastructure.Uninstall.EventArgs;
using Alvario.Infrastructure.Uninstall.Interfaces;
using Alvario.Modules.Uninstall.ApplicationUninstaller;
using Unity;
using Unity.Resolution;

namespace Alvario.Modules.Uninstall.AvailablePrograms
{
    /// <summary>
    /// Fills View as scan batches arrive, and drops results that belong to a superseded scan
    /// session.
    /// </summary>
    public class AvailableProgramsViewModel : ViewModelBase, IAvailableProgramsViewModel
    {
        public HashSet<IInstalledProgramViewModel> Temp { get; set; }
        private readonly IUnityContainer container;
        private readonly IInstalledProgramsExplorer installedProgramsExplorer;
        /// <summary>
        /// Incremented only by NewSesion. Results tagged with an older id are ignored, so a Refresh
        /// mid-scan discards late batches.
        /// </summary>
        private volatile int sesionId;
        private volatile bool showItems;
        private long totalFound;
        private ObservableCollection<IInstalledProgramViewModel> view;


        public AvailableProgramsViewModel(IUnityContainer container)
        {
            view = new ObservableCollection<IInstalledProgramViewModel>();
            this.container = container;
            // The comparer decides which items count as duplicates, so one program reported twice
            // is shown once.
            Temp = new HashSet<IInstalledProgramViewModel>(new InstalledProgramViewModelEqualityComparer());
            installedProgramsExplorer = container.Resolve<IInstalledProgramsExplorer>();

            // The explorer holds the listener, not this instance. On detach the listener
            // unsubscribes itself.
            var weakEventListener =
                new WeakEventListener<AvailableProgramsViewModel, object, InstalledProgramsExplorerEventArgs>(this)
                {
                    OnEventAction = (instance, source, eventArgs) =>
                    {
                        ScanningInstalledProgramsExplorerChanged(source, eventArgs);
                    },
                    OnDetachAction = (instance, weakEventListener) =>
                    {
                        installedProgramsExplorer.ScanningInstalledProgramsExplorerEvent -=
                            weakEventListener.OnEvent;
                    }
                };

            installedProgramsExplorer.ScanningInstalledProgramsExplorerEvent += weakEventListener.OnEvent;
        }

        public event EventHandler<ScanCompletedEventArgs> ScanCompleted;
        public event EventHandler<ProgressEventArgs> ScanProgress;
        public event EventHandler<ScanCompletedEventArgs> UninstallCompleted;
        public bool IsBackgraundScanCompleted { get; set; }
        public bool IsFromContextMenu { get; set; }
        public bool IsScanning { get; set; }
        public long TotalFound
        {
            get => totalFound;
            set
            {
                totalFound = value;
                RaisePropertyChanged(nameof(TotalFound));
            }
        }
        public long TotalFoundTemp { get; set; }
        public ObservableCollection<IInstalledProgramViewModel> View
        {
            get => view;
            set
            {
                view = value;
                RaisePropertyChanged(nameof(View));
            }
        }

        public void Refresh()
        {
            // Blocks overlapping scans. Cleared by ScanCompletedInvoke or Stop.
            if (IsScanning) return;

            IsScanning = true;
            IsBackgraundScanCompleted = false;
            DispatcherHelper.BeginInvoke(DispatcherPriority.Normal, () =>
            {
                // Bumped before clearing, so batches from the previous session already fail their
                // session check.
                var currentSesionId = NewSesion();

                View.Clear();
                lock (Temp)
                {
                    Temp.Clear();
                }
                TotalFound = 0;
                TotalFoundTemp = 0;
                ScanProgressChange(currentSesionId);

                showItems = true;

                // The task is not awaited. Items arrive later through
                // GetInstalledProgramRangeCompleted events.
                installedProgramsExplorer.GetInstalledPrograms(currentSesionId);
            }, true);
        }

        public void RemoveUninstallObjectRange(int currentSesionId, List<IInstalledProgramModel> programsToRemove)
        {
            if (programsToRemove.Count == 0) return;

            // Temp is updated on the calling thread, under the lock that its other writers hold,
            // and View only on the dispatcher. A program matches only if both Name and Id are equal.
            lock (Temp)
            {
                foreach (var programModel in programsToRemove)
                {
                    var matchingProgram = Temp.FirstOrDefault(item =>
                        item.Name == programModel.Name && item.InstalledProgramModel.Id == programModel.Id);

                    if (matchingProgram != null)
                    {
                        Temp.Remove(matchingProgram);
                        TotalFoundTemp--;
                    }
                }
            }

            DispatcherHelper.BeginInvoke(DispatcherPriority.Normal, () =>
            {
                foreach (var programModel in programsToRemove)
                {
                    var matchingProgram = View.FirstOrDefault(item =>
                        item.Name == programModel.Name && item.InstalledProgramModel.Id == programModel.Id);

                    if (matchingProgram != null)
                    {
                        View.Remove(matchingProgram);
                    }
                }
            }, true);

            // The explorer's list and file are updated after the view is.
            UninstallCompletedInvoke(sesionId, TotalFoundTemp);
            installedProgramsExplorer.RemoveUninstallObjectRangeFromListAndFile(currentSesionId, programsToRemove);
        }

        public void ScanCompletedInvoke(int currentSesionId, long count, bool showAllItems)
        {
            ScanCompleted?.Invoke(this, new ScanCompletedEventArgs(currentSesionId, count, showAllItems));
            IsScanning = false;
        }

        public void ScanProgressChange(int currentSesionId)
        {
            try
            {
                if (currentSesionId == sesionId)
                {
                    // Both operands are doubles, so a TotalFound of zero gives NaN or infinity
                    // rather than an exception. 30 shown of 120 found reports 25.
                    double percent = Convert.ToDouble(TotalFoundTemp) / Convert.ToDouble(TotalFound);
                    percent = percent * 100;
                    ScanProgress?.Invoke(this, new ProgressEventArgs(percent, currentSesionId));
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }

        public IInstalledProgramViewModel SelectedInstalledProgram(IInstalledProgramModel installedProgramModel)
        {
            lock (Temp)
            {
                // Matches by name, ignoring case, and skips items with no model. The first match
                // is marked selected; null if none.
                var matchingProgram = Temp.FirstOrDefault(item =>
                {
                    if (item.InstalledProgramModel == null) return false;
                    return item.InstalledProgramModel.Name.Equals(installedProgramModel.Name,
                        StringComparison.OrdinalIgnoreCase);
                });

                if (matchingProgram != null) matchingProgram.IsSelectedItem = true;

                return matchingProgram;
            }
        }

        public void Stop()
        {
            // Only flags change here. Queued dispatcher additions see showItems false and discard
            // their items.
            showItems = false;
            IsScanning = false;
        }

        public void UninstallCompletedInvoke(int currentSesionId, long count)
        {
            UninstallCompleted?.Invoke(this, new ScanCompletedEventArgs(currentSesionId, count, false));
        }

        private void AddInstalledPrograms(List<IInstalledProgramModel> installedProgramModels, int currentSesionId)
        {
            // Runs on a thread pool thread. The session is checked again per item because a
            // Refresh can start during the loop.
            if (currentSesionId != sesionId) return;

            Parallel.ForEach(installedProgramModels,
                (installedProgramModel, loopState) =>
                {
                    if (currentSesionId != sesionId) return;

                    var item = container.Resolve<IInstalledProgramViewModel>(
                        new ParameterOverride("installedProgramModel", installedProgramModel));

                    // HashSet is not thread-safe, and Parallel.ForEach adds from several threads.
                    lock (Temp)
                    {
                        if (Temp.Add(item) == false) return;
                    }

                    // View is bound to the UI, so it is changed only on the dispatcher.
                    DispatcherHelper.BeginInvoke(DispatcherPriority.Input, () =>
                        {
                            try
                            {
                                if (showItems == false || currentSesionId != sesionId) return;

                                View.Add(item);
                                TotalFoundTemp = View.Count;
                                ScanProgressChange(currentSesionId);

                                // The last item can arrive after the final count, so completion is
                                // checked here as well as on ScanCompleted.
                                if (currentSesionId == sesionId)
                                    if (TotalFoundTemp == TotalFound)
                                        ScanCompletedInvoke(currentSesionId, TotalFound, true);
                            }
                            catch
                            {
                                // ignored
                            }
                        }, true
                    );
                });
        }

        private int NewSesion()
        {
            return ++sesionId;
        }


        private void ScanningInstalledProgramsExplorerChanged(object source,
            InstalledProgramsExplorerEventArgs eventArgs)
        {
            switch (eventArgs.ExplorerState)
            {
                case ExplorerState.ScanCompleted:
                    IsBackgraundScanCompleted = true;
                    // This fires before TotalFound is updated and also clears IsScanning. The
                    // later call with showAllItems true fires only once every item is shown.
                    ScanCompletedInvoke(eventArgs.SesionId, eventArgs.InstalledProgramModels.Count, false);
                    TotalFound = eventArgs.InstalledProgramModels.Count;

                    // Covers the case where all items were shown before the final count arrived.
                    if (eventArgs.SesionId == sesionId)
                        if (TotalFoundTemp == TotalFound)
                            ScanCompletedInvoke(eventArgs.SesionId, TotalFound, true);

                    GC.Collect();
                    GC.WaitForFullGCComplete();
                    GC.Collect();
                    break;
                case ExplorerState.RemoveUninstallObjectRangeCompleted:
                    RemoveUninstallObjectRange(eventArgs.SesionId, eventArgs.InstalledProgramModels);
                    break;
                case ExplorerState.GetInstalledProgramRangeCompleted:
                    // Moved off the event thread so Parallel.ForEach and container resolution do
                    // not block it.
                    ThreadPool.QueueUserWorkItem(d => { AddInstalledPrograms(eventArgs.InstalledProgramModels, eventArgs.SesionId); });

                    break;
            }
        }
    }
}
