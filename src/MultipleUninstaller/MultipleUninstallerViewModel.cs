/*
 * Drives the removal of a batch of selected installed programs in three stages, with the window's
 * overall State deciding which commands are enabled. First it uninstalls each selected program in
 * turn on a background task. Then it searches file-system and registry leftovers for them, filling
 * a check-box tree in ProgramLeftovers. Finally it deletes the checked leftovers. All background
 * work watches one cancellation token, which is cancelled when the window closes. A tree manager
 * maps each application to its root node in the tree. When the work finishes, a results view model
 * is built and OnApplicationChanged reports which applications were removed or relabelled.
 */
using Alvario.Common;
using Alvario.Common.DispatherUtilities;
using Alvario.Common.Interfaces;
using Alvario.Common.Uninstall.Helper;
using Alvario.Common.WeakEventHelper;
using Alvario.Infrastructure;
using Alvario.Infrastructure.Base;
using Alvario.Infrastructure.Interfaces;
using Alvario.Infrastructure.Uninstall;
using Alvario.Infrastructure.Uninstall.Interfaces;
using Alvario.Infrastructure.Uninstall.Leftovers;
using Alvario.Modules.Uninstall.ApplicationLeftovers;
using Alvario.Modules.Uninstall.ApplicationUninstaller;
using Alvario.Modules.Uninstall.BlockWindow;
using Alvario.Modules.Uninstall.Explorer;
using Alvario.Modules.Uninstall.InstalledApplication;
using Alvario.Modules.Uninstall.MultipleUninstaller.Analytics;
using Alvario.Modules.Uninstall.ProgramLeftovers;
using Alvario.Modules.Uninstall.UninstallersLoadings.Analytics;
using Alvario.Modules.Uninstall.Utilities;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Unity;

namespace Alvario.Modules.Uninstall.MultipleUninstaller
{
    public class MultipleUninstallerViewModel : ViewModelBase, IMultipleUninstallerViewModel
    {
        #region Fields

        /// <summary>
        /// Used to resolve the settings service, the message manager and the block dialog view.
        /// </summary>
        private readonly IUnityContainer container;

        /// <summary>
        /// The hosting window. Closing it on the UI thread is how every cancel path ends the
        /// session, and the close call tolerates null.
        /// </summary>
        private readonly Window senderWindow;

        /// <summary>
        /// Runs the actual uninstall for one program model. Its event carries the name of a process
        /// being waited on, which is copied into UninstallWaitingText.
        /// </summary>
        private readonly UnistallTypeMapper uninstallTypeMapper;

        /// <summary>
        /// A copy of cancellationTokenSource.Token taken once at construction. The uninstall task,
        /// the leftover collectors and both disintegrators all observe it. It is never recreated,
        /// so after the window closes every later check sees it as cancelled.
        /// </summary>
        private CancellationToken cancellationToken;

        private CancellationTokenSource cancellationTokenSource;

        /// <summary>
        /// Root node of the program currently being uninstalled or cleaned. It is assigned from
        /// background threads.
        /// </summary>
        private ILeftoverItemHierarchicalModel currentWorkingItem;

        private bool isCanSearchLefovers;

        /// <summary>
        /// Stays null until RaiseCheckBoxState first runs. From then on it only holds true or
        /// false.
        /// </summary>
        private bool? isDeleteAnyLeftovers;

        private MultipleUninstallerResultsViewModel multipleUninstallerResultsViewModel;

        /// <summary>
        /// One root node per selected application. The roots are added asynchronously on the
        /// dispatcher after construction, and the collection is bound to the UI.
        /// </summary>
        private ObservableCollection<ILeftoverItemHierarchicalModel> programLeftovers;

        private UninstallProgressBarType progressBarType;

        /// <summary>
        /// Built from the sorted selection. It converts between an application and its tree root in
        /// both directions, and it receives the file-system and registry leftovers found by the
        /// search.
        /// </summary>
        private TreeViewLeftoversManager treeViewLeftoversManager;

        private string uninstallWaitingText;

        /// <summary>
        /// Stays null when resolving the settings service or reading the settings throws.
        /// </summary>
        private IUserSettings userSettings;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// installedProgramsViewModels is the full program list. Only items whose IsSelectedItem is
        /// true take part, and it is copied so later changes to the caller's collection do not
        /// affect this view model.
        /// </summary>
        public MultipleUninstallerViewModel(IUnityContainer container, ICollection<IInstalledProgramViewModel> installedProgramsViewModels, Window senderWindow)
        {
            this.container = container;
            this.senderWindow = senderWindow;

            this.InstalledApplications = installedProgramsViewModels.ToList();

            this.uninstallTypeMapper = new UnistallTypeMapper();
            // A weak listener is used so that the mapper's event subscription is routed through an
            // intermediate object rather than a direct handler on this instance.
            this.InitializeUninstallTypeMapperWeakEventListener(this.uninstallTypeMapper);

            this.programLeftovers = new ObservableCollection<ILeftoverItemHierarchicalModel>();

            // Each command's CanExecute reads State. The commands are requeried only when SetState
            // calls CommandManager.InvalidateRequerySuggested.
            this.UninstallCommand = new CommandModel(this.StartUninstall, this.CanUninstall);
            this.CancelCommand = new CommandModel(this.Cancel, this.CanCancel);
            this.SearchLeftoversCommand = new CommandModel(this.SearchLeftovers, this.CanSearchLeftovers);
            this.CleanLeftoversCommand = new CommandModel(this.CleanLeftovers, this.CanCleanLeftovers);
            this.GoToSourceCommand = new CommandModel(this.GoToSource, this.CanGoToSource);

            this.InitializeCancellationToken();
            this.InitializeUserSettings();
            // Reads InstalledApplications, so it has to run after the copy above. If every
            // selected program is broken, it already starts the leftover search from here, so
            // the token and the settings are made first.
            this.InitializeApplicationsForMultipleUninstall();
        }

        #endregion

        #region Public Events

        /// <summary>
        /// Raised from a thread-pool task, so handlers run off the UI thread. The dictionary maps
        /// each removed application to ApplicationRemoved or ApplicationLabelChanged. It can be
        /// empty.
        /// </summary>
        public event EventHandler<InstalledApplicationChangedEventArgs> OnApplicationChanged;

        #endregion

        #region Public Properties

        public ICommand CancelCommand { get; set; }

        public ICommand CleanLeftoversCommand { get; set; }

        /// <summary>
        /// Set by the background uninstall and cleanup loops, so the change notification is raised
        /// on that background thread.
        /// </summary>
        public ILeftoverItemHierarchicalModel CurrentWorkingItem
        {
            get
            {
                return this.currentWorkingItem;
            }

            set
            {
                this.currentWorkingItem = value;
                this.RaisePropertyChanged(() => this.CurrentWorkingItem);
            }
        }

        public ICommand GoToSourceCommand { get; set; }

        public List<IInstalledProgramViewModel> InstalledApplications { get; }

        /// <summary>
        /// Holds the uninstall task's result: true when at least one selected application can have
        /// its leftovers searched.
        /// </summary>
        public bool IsCanSearchLefovers
        {
            get
            {
                return this.isCanSearchLefovers;
            }

            set
            {
                this.isCanSearchLefovers = value;
                this.RaisePropertyChanged(() => this.IsCanSearchLefovers);
            }
        }

        /// <summary>
        /// True when any root is checked or partially checked, because IsChecked != false counts a
        /// null (mixed) state as selected.
        /// </summary>
        public bool? IsDeleteAnyLeftovers
        {
            get
            {
                return this.isDeleteAnyLeftovers;
            }

            set
            {
                this.isDeleteAnyLeftovers = value;
                this.RaisePropertyChanged(() => this.IsDeleteAnyLeftovers);
            }
        }

        /// <summary>
        /// Set only when the uninstall task faults, just before the window is closed.
        /// </summary>
        public bool IsError { get; set; }

        /// <summary>
        /// Supplied by the owner. The second argument is true when the window closes after an
        /// all-Store batch completes. In CleanLeftovers it is true when nothing is checked.
        /// </summary>
        public Func<MultipleUninstallerViewModel, bool, bool> IsNeedToShowTrialWindow { get; set; }

        public MultipleUninstallerResultsViewModel MultipleUninstallerResultsViewModel
        {
            get
            {
                return this.multipleUninstallerResultsViewModel;
            }

            set
            {
                this.multipleUninstallerResultsViewModel = value;
                this.RaisePropertyChanged(() => this.MultipleUninstallerResultsViewModel);
            }
        }

        public ObservableCollection<ILeftoverItemHierarchicalModel> ProgramLeftovers
        {
            get
            {
                return this.programLeftovers;
            }

            set
            {
                this.programLeftovers = value;
                this.RaisePropertyChanged(() => this.ProgramLeftovers);
            }
        }

        public UninstallProgressBarType ProgressBarType
        {
            get
            {
                return this.progressBarType;
            }

            private set
            {
                this.progressBarType = value;
                this.RaisePropertyChanged(() => this.ProgressBarType);
            }
        }

        public double ProgressValue { get; set; }

        public ICommand SearchLeftoversCommand { get; set; }

        /// <summary>
        /// Taken once, before sorting. It is shown in the block dialog when an uninstall is
        /// interrupted.
        /// </summary>
        public int SelectedApplicationsCount { get; private set; }

        /// <summary>
        /// Sorted with InstalledProgramsTypesComparer, and that order is the order in which
        /// programs are uninstalled.
        /// </summary>
        public List<IInstalledProgramViewModel> SelectedForMultipleUninstall { get; set; }

        /// <summary>
        /// CleanLeftovers calls it synchronously. OnWindowClosing starts it through the delegate's
        /// BeginInvoke without waiting.
        /// </summary>
        public Action<MultipleUninstallerViewModel> ShowTrialWindow { get; set; }

        /// <summary>
        /// Written immediately by SetState. The matching change notification is queued to the
        /// dispatcher.
        /// </summary>
        public ProgramUninstallerState State { get; private set; }

        public ICommand UninstallCommand { get; set; }

        public string UninstallingEventLabel { get; set; }

        public string UninstallWaitingText
        {
            get
            {
                return this.uninstallWaitingText;
            }

            set
            {
                this.uninstallWaitingText = value;
                this.RaisePropertyChanged(() => this.UninstallWaitingText);
            }
        }

        /// <summary>
        /// Called after cleanup whenever the disintegrators reported at least one processed
        /// leftover.
        /// </summary>
        public Action<MultipleUninstallerViewModel> UpdateTrialData { get; set; }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// The trial check, the status callback and token cancellation happen in that order.
        /// Cancelling last lets any running uninstall loop, search or cleanup stop at its next
        /// token check.
        /// </summary>
        public void OnWindowClosing(object sender, CancelEventArgs e)
        {
            // The trial window is considered only when every selected program is a Store app and
            // the whole batch reached Completed.
            if (this.SelectedForMultipleUninstall.All(application => application.IsWinStore) && this.State == ProgramUninstallerState.Completed)
            {
                var needTrialWindow = this.IsNeedToShowTrialWindow(this, true);
                if (needTrialWindow)
                {
                    this.ShowTrialWindow.BeginInvoke(this, null, null);
                }
            }

            // Returns early if nothing was started, that is, while State is still WaitToUninstall.
            this.SendApplicationStatusChangedCallback();
            this.ProcessWindowClosing();
        }

        /// <summary>
        /// Escape takes the same close path as the Cancel command.
        /// </summary>
        public void OnWindowKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                this.CloseSenderWindowAndStopProcesses();
            }
        }

        #endregion

        #region Methods

        private bool CanCancel(object obj)
        {
            return true;
        }

        /// <summary>
        /// Command overload. The parameterless overload below is used by internal code, including
        /// background continuations, and both close the window on the UI thread.
        /// </summary>
        private void Cancel(object obj)
        {
            this.CloseSenderWindowAndStopProcesses();
        }

        private void Cancel()
        {
            this.CloseSenderWindowAndStopProcesses();
        }

        /// <summary>
        /// Cleaning is offered only after a search found leftovers and set WaitToClean.
        /// </summary>
        private bool CanCleanLeftovers(object obj)
        {
            return this.State == ProgramUninstallerState.WaitToClean;
        }

        private bool CanGoToSource(object obj)
        {
            return true;
        }

        private bool CanSearchLeftovers(object obj)
        {
            if (this.State == ProgramUninstallerState.WaitToSearch)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Enabled in every state except Uninstalling, including after completion.
        /// </summary>
        private bool CanUninstall(object obj)
        {
            return this.State != ProgramUninstallerState.Uninstalling;
        }

        /// <summary>
        /// Runs on the UI thread when the Clean command fires. The actual deletion happens in
        /// StartCleanLeftovers on a background task, and this continuation sets the final state.
        /// </summary>
        private void CleanLeftovers(object obj)
        {
            // When no root is checked or partially checked, the window is closed.
            if (this.IsDeleteAnyLeftovers == false)
            {
                this.Cancel();
            }

            var analytics = new MultiUninstallerProgramAnalytics();
            analytics.MultiUninstallCleanupCompleted(this.SelectedForMultipleUninstall);

            // If the trial window is shown and a second check with false still says it is needed,
            // the method returns without changing State, so no cleanup runs.
            var needTrialWindow = this.IsNeedToShowTrialWindow(this, this.IsDeleteAnyLeftovers == false);
            if (needTrialWindow)
            {
                this.ShowTrialWindow(this);

                if (this.IsNeedToShowTrialWindow(this, false))
                {
                    return;
                }
            }
            // Moving to Cleaning makes CanCleanLeftovers return false, which blocks a second
            // start.
            this.StateCleaning();

            this.StartCleanLeftovers().ContinueWith(
                    result =>
                    {
                        // An interrupted cleanup leaves State at Cleaning, and no results view
                        // model is built.
                        if (result.Result.TaskResult != TaskResult.Interrupted)
                        {
                            this.StateCompleted();
                        }

                        if (result.Result.ProgramLeftovers.Count > 0)
                        {
                            this.UpdateTrialData(this);
                        }

                        // The reboot notice is shown over the main window on the UI thread. A
                        // failure to resolve the message manager is swallowed.
                        if (result.Result.RemoveAfterReboot)
                        {
                            try
                            {
                                var messageManager = this.container.Resolve<IMessageManager>();
                                DispatcherHelper.BeginInvoke(
                                    DispatcherPriority.Normal,
                                    () =>
                                    {
                                        messageManager.ShowMessage(MessageManager.MessageTypes.ScheduleAtNextBoot, Application.Current.MainWindow);
                                    }, true);
                            }
                            catch
                            {
                                // ignored
                            }
                        }
                    });
        }

        private void CloseSenderWindowAndStopProcesses()
        {
            // Uses synchronous Invoke so that callers on background threads block until the window
            // has closed.
            DispatcherHelper.Invoke(DispatcherPriority.Normal, () =>
            {
                this.senderWindow?.Close();
            }, true);
        }

        private void GoToSource(object obj)
        {
            var windowsOpenItemUtility = new WindowsOpenItemUtility();
            // The command parameter is cast with as, so any other type reaches OpenItemInWindows
            // as null.
            windowsOpenItemUtility.OpenItemInWindows(obj as ProgramLeftoversHierarchicalModel);
        }

        /// <summary>
        /// Called once from the constructor. It fixes the selection and its order, builds the tree
        /// roots, and picks the progress bar style.
        /// </summary>
        private void InitializeApplicationsForMultipleUninstall()
        {
            this.SelectedForMultipleUninstall =
                this.InstalledApplications.Where(installedApplication => installedApplication.IsSelectedItem).ToList();

            // The count is taken before the list is sorted.
            this.SelectedApplicationsCount = this.SelectedForMultipleUninstall.Count;
            this.SelectedForMultipleUninstall.Sort(new InstalledProgramsTypesComparer());

            this.treeViewLeftoversManager = new TreeViewLeftoversManager(this.SelectedForMultipleUninstall);
            var applicationsRoot = this.treeViewLeftoversManager.InitializeApplicationsRoot();

            // The roots are added at DataBind priority, after the constructor returns. Each root's
            // RaiseIsChecked hook recomputes IsDeleteAnyLeftovers whenever a check box changes.
            DispatcherHelper.BeginInvoke(
                DispatcherPriority.DataBind,
                () =>
                {
                    foreach (var applicationRootLeftoverHierarchialModel in applicationsRoot)
                    {
                        applicationRootLeftoverHierarchialModel.RaiseIsChecked = this.RaiseCheckBoxState;

                        this.ProgramLeftovers.Add(applicationRootLeftoverHierarchialModel);
                    }

                    this.RaiseCheckBoxState();
                }, true);

            // Every selected application starts in WaitToUninstall. Broken ones keep that state
            // through the uninstall loop, because ProcessApplicationUninstallation returns before
            // setting it.
            this.SelectedForMultipleUninstall.ForEach(selectedApplication => selectedApplication.State = ProgramUninstallerState.WaitToUninstall);

            // When every program is broken, there is no uninstaller to run, so all are marked
            // removed and the leftover search starts immediately. All returns true on an empty
            // list, so an empty selection also takes this branch.
            if (this.SelectedForMultipleUninstall.All(application => application.IsBroken))
            {
                this.SelectedForMultipleUninstall.ForEach(application => application.IsRemoved = true);
                this.SearchLeftovers(null);

                this.ProgressBarType = UninstallProgressBarType.Quick;
            }
            else if (this.SelectedForMultipleUninstall.All(application => application.IsWinStore))
            {
                // A mix of Store and other programs leaves ProgressBarType at its default.
                this.ProgressBarType = UninstallProgressBarType.MarketDash;
            }
        }

        private void InitializeCancellationToken()
        {
            this.cancellationTokenSource = new CancellationTokenSource();
            this.cancellationToken = this.cancellationTokenSource.Token;
        }

        /// <summary>
        /// The listener forwards the mapper's event to UnistallTypeMapperWaitedProcessChanged.
        /// OnDetachAction is handed the listener and removes its OnEvent handler from the mapper.
        /// </summary>
        private void InitializeUninstallTypeMapperWeakEventListener(UnistallTypeMapper unistallTypeMapper)
        {
            var weakEventListener = new WeakEventListener<MultipleUninstallerViewModel, object, UnistallTypeMapperEventArgs>(this)
            {
                OnEventAction = (instance, source, eventArgs) => this.UnistallTypeMapperWaitedProcessChanged(source, eventArgs),
                OnDetachAction = (instance, listener) =>
                    unistallTypeMapper.UnistallTypeMapperEvent -= listener.OnEvent
            };

            unistallTypeMapper.UnistallTypeMapperEvent += weakEventListener.OnEvent;
        }

        /// <summary>
        /// Any exception from resolving or reading the settings is swallowed, and userSettings
        /// stays null.
        /// </summary>
        private void InitializeUserSettings()
        {
            try
            {
                var settingsService = this.container.Resolve<ISettingsService>();
                if (settingsService != null)
                {
                    this.userSettings = settingsService.GetUserSettings();
                }
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Runs on the uninstall task's thread for one application. mapper.Uninstall blocks until
        /// it returns whether the program was removed.
        /// </summary>
        private void ProcessApplicationUninstallation(IInstalledProgramViewModel installedApplicationViewModel)
        {
            // A broken program is marked removed with no uninstaller run and no analytics, and its
            // State is left unchanged.
            if (installedApplicationViewModel.IsBroken)
            {
                installedApplicationViewModel.IsRemoved = true;
                return;
            }
            installedApplicationViewModel.State = ProgramUninstallerState.Uninstalling;
            var analytics = new UninstallerProgramAnalytics(installedApplicationViewModel);
            analytics.UninstallStarted();

            var uninstalled = this.uninstallTypeMapper.Uninstall(installedApplicationViewModel.InstalledProgramModel);

            if (uninstalled)
            {
                installedApplicationViewModel.IsRemoved = true;
                analytics.UninstallCompleted();
            }
            else
            {
                // When the uninstall failed because the window was closed, this throws with the
                // same token given to StartNew. The task then ends as Canceled rather than
                // Faulted.
                this.cancellationToken.ThrowIfCancellationRequested();

                analytics.UninstallInterruptedTime();

                // The block dialog is shown modally through synchronous Invoke, so the background
                // loop waits for the user's choice before continuing.
                var blockWindowsViewModel = new BlockWindowsViewModel(installedApplicationViewModel.Name, this.SelectedApplicationsCount);

                DispatcherHelper.Invoke(
                    DispatcherPriority.Normal,
                    () =>
                    {
                        var window = this.container.Resolve<IBlockMultipleUninstallerView>();
                        window.DataContext = blockWindowsViewModel;

                        window.ShowDialog();
                    }, true);

                // Closed closes the main window, while Continue marks this program as not removed
                // and lets the loop go on. Any other dialog state leaves IsRemoved untouched.
                if (blockWindowsViewModel.State == BlockWindowsState.Closed)
                {
                    this.Cancel();
                }
                else if (blockWindowsViewModel.State == BlockWindowsState.Continue)
                {
                    installedApplicationViewModel.IsRemoved = false;
                }
            }
            // Reached for every non-broken program that did not throw, whether the uninstall
            // succeeded or not.
            installedApplicationViewModel.State = ProgramUninstallerState.WaitToSearch;
        }

        private void ProcessWindowClosing()
        {
            // Cancels the shared source. Since the token is never replaced, later commands in this
            // window run against a cancelled token.
            this.cancellationTokenSource.Cancel();
        }

        /// <summary>
        /// Reads the bound collection, and every call in this class comes from the dispatcher. For
        /// example, roots with IsChecked false, null and false give true.
        /// </summary>
        private void RaiseCheckBoxState()
        {
            this.IsDeleteAnyLeftovers = this.ProgramLeftovers.Any(item => item.IsChecked != false);
        }

        /// <summary>
        /// Called from the Search command, from the constructor for an all-broken selection, and
        /// from the uninstall continuation on a background thread. All selected applications move
        /// to Searching first.
        /// </summary>
        private void SearchLeftovers(object obj)
        {
            this.StateSearching();

            var analytics = new MultiUninstallerProgramAnalytics();
            analytics.MultiUninstallCleanupStarted(this.SelectedForMultipleUninstall);

            var leftovers = this.StartSearchLeftovers();
            leftovers.ContinueWith(
                result =>
                    {
                        // Any leftovers found lead to WaitToClean, even if the search was
                        // interrupted. With nothing found and no interruption, the window and
                        // every application become Completed. With nothing found and an
                        // interruption, State stays Searching.
                        if (result.Result.Leftovers.Count > 0)
                        {
                            this.StateWaitToClean();
                        }
                        else
                        {
                            if (result.Result.TaskResult != TaskResult.Interrupted)
                            {
                                this.StateCompleted();
                                this.SetStateForChilds(ProgramUninstallerState.Completed);
                            }
                        }

                        // Forces full garbage collections after every search, once the results
                        // have been handled.
                        GC.Collect();
                        GC.WaitForFullGCComplete();
                        GC.Collect();
                    });
        }

        private void SendApplicationStatusChangedCallback()
        {
            if (this.State == ProgramUninstallerState.WaitToUninstall)
            {
                return;
            }

            // Builds the status map on a thread pool task. It can run twice, from StateCompleted
            // and again on closing, and each run builds a new dictionary.
            Task.Factory.StartNew(
                () =>
                    {
                        var multiUninstallerStatesDictionary = new Dictionary<IInstalledProgramViewModel, InstalledApplicationEventType>();

                        foreach (var application in this.SelectedForMultipleUninstall)
                        {
                            // A Store app counts as removed once IsRemoved is true. A Win32 app
                            // also needs its own State to be Completed. For example, a removed
                            // Win32 app left in WaitToClean because the window closed before
                            // cleaning is reported as a label change instead.
                            if ((application.IsWinStore && application.IsRemoved)
                                || (application.IsWin32 && application.IsRemoved && application.State == ProgramUninstallerState.Completed))
                            {
                                multiUninstallerStatesDictionary.Add(application, InstalledApplicationEventType.ApplicationRemoved);
                            }
                            else if (application.IsRemoved)
                            {
                                // The label is combined with |=, so adding it again on a second
                                // run changes nothing. Applications that were not removed are left
                                // out of the map.
                                application.Labels |= UninstallLabels.SmallLeftoversClean;
                                multiUninstallerStatesDictionary.Add(application, InstalledApplicationEventType.ApplicationLabelChanged);
                            }
                        }

                        this.OnApplicationChanged?.Invoke(this, new InstalledApplicationChangedEventArgs(multiUninstallerStatesDictionary));
                    });
        }

        /// <summary>
        /// State changes immediately on the calling thread, which may be a background one. The
        /// property notification and the command requery are queued to the UI thread, where
        /// CanExecute reads the new value.
        /// </summary>
        private void SetState(ProgramUninstallerState value)
        {
            this.State = value;
            DispatcherHelper.BeginInvoke(
                DispatcherPriority.Normal,
                () =>
                {
                    this.RaisePropertyChanged(() => this.State);
                    CommandManager.InvalidateRequerySuggested();
                }, true);
        }

        private void SetStateForChilds(ProgramUninstallerState value)
        {
            this.SelectedForMultipleUninstall.ForEach(item => item.State = value);
        }

        /// <summary>
        /// Runs on a thread pool task. The first pass marks unchecked or empty roots Completed
        /// before any work starts. The second pass handles each remaining root in order, removing
        /// its registry children and then its file-system children.
        /// </summary>
        private Task<LeftoversDisintegratorResult> StartCleanLeftovers()
        {
            return Task<LeftoversDisintegratorResult>.Factory.StartNew(
                () =>
                {
                    var disintegratorResult = new LeftoversDisintegratorResult();
                    var registryDisintegrator = new LeftoversRegistryDisintegrator();
                    var fileSystemDisintegrator = new LeftoversFileSystemDisintegrator();

                    // Gets one entry per disintegrator run plus an Error per exception. The
                    // overall result ranks Error over Interrupted over Completed. For example, an
                    // earlier Error followed by a later Interrupted gives Error, and an empty list
                    // gives Completed.
                    var removesResults = new List<TaskResult>(this.ProgramLeftovers.Count);

                    foreach (var programLeftoverModel in this.ProgramLeftovers)
                    {
                        var currentApplication = this.treeViewLeftoversManager.ApplicationFromLeftoversModel(programLeftoverModel);
                        if (currentApplication != null)
                        {
                            // A null application is skipped in this pass only.
                            if (programLeftoverModel.IsChecked == false || programLeftoverModel.Count == 0)
                            {
                                currentApplication.State = ProgramUninstallerState.Completed;
                            }
                        }
                    }

                    foreach (var programLeftoverModel in this.ProgramLeftovers)
                    {
                        LeftoversDisintegratorResult registryRemovingResult = null;
                        LeftoversDisintegratorResult fileSystemRemovingResult = null;
                        UninstallerProgramAnalytics uninstallerProgramAnalytics = null;
                        // An exception for one program is recorded as an error and the loop moves
                        // to the next one. The finally block still records its analytics.
                        try
                        {
                            var currentApplication = this.treeViewLeftoversManager.ApplicationFromLeftoversModel(programLeftoverModel);
                            if (programLeftoverModel.IsChecked == false || programLeftoverModel.Count == 0)
                            {
                                currentApplication.State = ProgramUninstallerState.Completed;
                                continue;
                            }

                            uninstallerProgramAnalytics = new UninstallerProgramAnalytics(currentApplication);

                            uninstallerProgramAnalytics.CleanupStarted();

                            this.CurrentWorkingItem = programLeftoverModel;

                            if (currentApplication != null)
                            {
                                currentApplication.State = ProgramUninstallerState.Cleaning;
                            }

                            // Waits one second before each program's removal and half a second
                            // after it, on the background thread.
                            Thread.Sleep(1000);

                            // Only children with TrashType Wow6432Key go to the registry
                            // disintegrator.
                            registryRemovingResult =
                                registryDisintegrator.RemoveLeftovers(
                                    programLeftoverModel.Children.Where(child => child.TrashType == TrashType.Wow6432Key).ToList(),
                                    this.cancellationToken);

                            removesResults.Add(registryRemovingResult.TaskResult);
                            // An interruption stops the whole loop, so later programs are left as
                            // they are. The finally block still runs for this program and reports
                            // interrupted analytics, because the file-system result is null.
                            if (registryRemovingResult.TaskResult == TaskResult.Interrupted)
                            {
                                break;
                            }

                            disintegratorResult.ProgramLeftovers.AddRange(registryRemovingResult.ProgramLeftovers);
                            // RemoveAfterReboot is OR-ed across every program and both
                            // disintegrators. One scheduled-at-reboot deletion is enough to show
                            // the notice.
                            disintegratorResult.RemoveAfterReboot |= registryRemovingResult.RemoveAfterReboot;

                            fileSystemRemovingResult =
                                fileSystemDisintegrator.RemoveLeftovers(
                                    programLeftoverModel.Children.Where(child => child.TrashType == TrashType.File).ToList(),
                                    this.cancellationToken);

                            removesResults.Add(fileSystemRemovingResult.TaskResult);
                            if (fileSystemRemovingResult.TaskResult == TaskResult.Interrupted)
                            {
                                break;
                            }

                            disintegratorResult.ProgramLeftovers.AddRange(fileSystemRemovingResult.ProgramLeftovers);
                            disintegratorResult.RemoveAfterReboot |= fileSystemRemovingResult.RemoveAfterReboot;

                            if (currentApplication != null)
                            {
                                currentApplication.State = ProgramUninstallerState.Completed;
                            }

                            Thread.Sleep(500);
                        }
                        catch
                        {
                            removesResults.Add(TaskResult.Error);
                        }
                        finally
                        {
                            // Analytics are sent only for programs that reached CleanupStarted.
                            // When both results exist, the file-system result decides the event.
                            // Otherwise the cleanup counts as interrupted.
                            if (uninstallerProgramAnalytics != null)
                            {
                                if (registryRemovingResult != null && fileSystemRemovingResult != null)
                                {
                                    switch (fileSystemRemovingResult.TaskResult)
                                    {
                                        case TaskResult.None:
                                            break;
                                        case TaskResult.Completed:
                                            uninstallerProgramAnalytics.CleanupCompleted(fileSystemRemovingResult.ProgramLeftovers);
                                            // The combined finish type is reported only when both
                                            // the registry and the file-system results contain a
                                            // selected item.
                                            if (registryRemovingResult.ProgramLeftovers.Any(item => item.IsSelected))
                                            {
                                                if (fileSystemRemovingResult.ProgramLeftovers.Any(item => item.IsSelected))
                                                {
                                                    uninstallerProgramAnalytics.UninstallFullyFinished(UninstallFullyFinishedType.BothLeftoversWithNewMarketDash);
                                                    break;
                                                }
                                            }
                                            uninstallerProgramAnalytics.UninstallFullyFinished();
                                            break;
                                        case TaskResult.Interrupted:
                                            uninstallerProgramAnalytics.CleanupInterruptedTime();
                                            break;
                                        case TaskResult.Error:
                                            uninstallerProgramAnalytics.CleanupInterruptedTime();
                                            uninstallerProgramAnalytics.CleanupError();
                                            break;
                                        default:
                                            throw new ArgumentOutOfRangeException();
                                    }
                                }
                                else
                                {
                                    uninstallerProgramAnalytics.CleanupInterruptedTime();
                                }
                            }
                        }
                    }

                    if (removesResults.Any(cleaningResult => cleaningResult == TaskResult.Error))
                    {
                        disintegratorResult.TaskResult = TaskResult.Error;
                    }
                    else if (removesResults.Any(cleaningResult => cleaningResult == TaskResult.Interrupted))
                    {
                        disintegratorResult.TaskResult = TaskResult.Interrupted;
                    }
                    else
                    {
                        disintegratorResult.TaskResult = TaskResult.Completed;
                    }

                    return disintegratorResult;
                });
        }

        /// <summary>
        /// Runs on a thread pool task and searches only selected applications whose
        /// CanSearchLeftovers is true. It starts file-system and registry collection in parallel
        /// and waits for both.
        /// </summary>
        private Task<LeftoversCollectorResult> StartSearchLeftovers()
        {
            return Task<LeftoversCollectorResult>.Factory.StartNew(
                () =>
                    {
                        var result = new LeftoversCollectorResult();

                        var analyticses = new List<UninstallerProgramAnalytics>();

                        var applicationsForSearch = this.SelectedForMultipleUninstall.Where(app => app.CanSearchLeftovers).ToList();

                        var installedApplicationsModels =
                            applicationsForSearch.Select(item => item.InstalledProgramModel).ToList();

                        foreach (var app in applicationsForSearch)
                        {
                            var analytics = new UninstallerProgramAnalytics(app);
                            analytics.LeftoverSearchStarted();
                            analyticses.Add(analytics);
                        }

                        // The comparison set is every installed application outside the search
                        // set. That includes selected applications that cannot search leftovers.
                        var allInstalledApplicationsModels = this.InstalledApplications.Except(applicationsForSearch).Select(item => item.InstalledProgramModel).ToList();
                        var unnistallVerification = new UnnistallVerification();
                        foreach (var currentWorkingApp in applicationsForSearch)
                        {
                            currentWorkingApp.InstalledProgramModel.IsSamePublisherExistInInstalledPrograms =
                                unnistallVerification.IsSamePublisherExist(currentWorkingApp.InstalledProgramModel, allInstalledApplicationsModels);
                            currentWorkingApp.InstalledProgramModel.IsSameShortNameExistInInstalledPrograms =
                                unnistallVerification.IsSameShortNameExist(currentWorkingApp.InstalledProgramModel, allInstalledApplicationsModels);

                        }

                        var patternsManager = new LeftoversPatternsManager();

                        var collector = new LeftoversCollector(patternsManager.GetPatternsList(applicationsForSearch), installedApplicationsModels);

                        // Each collector's continuation fills the tree for its own leftover kind
                        // and queues a check-box recompute on the UI thread. It does this only
                        // when it found something.
                        var fileSystemLeftoverTask = collector.GetFileSystemLeftovers(this.cancellationToken);
                        fileSystemLeftoverTask.ContinueWith(
                            fileSystemTaskResult =>
                                {
                                    if (fileSystemTaskResult.Result.Leftovers.Count > 0)
                                    {
                                        this.treeViewLeftoversManager.FillTreeViewForFileSystem(fileSystemTaskResult.Result.Leftovers);

                                        DispatcherHelper.BeginInvoke(
                                            DispatcherPriority.Normal,
                                            () =>
                                            {
                                                this.RaiseCheckBoxState();
                                            }, true);
                                    }
                                });

                        var registryLeftoversTask = collector.GetRegistryLeftovers(this.cancellationToken);
                        registryLeftoversTask.ContinueWith(
                            registryTaskResult =>
                                {
                                    if (registryTaskResult.Result.Leftovers.Count > 0)
                                    {
                                        this.treeViewLeftoversManager.FillTreeViewForRegistry(registryTaskResult.Result.Leftovers);

                                        DispatcherHelper.BeginInvoke(
                                            DispatcherPriority.Normal,
                                            () =>
                                            {
                                                this.RaiseCheckBoxState();
                                            }, true);
                                    }
                                });

                        Task.WaitAll(fileSystemLeftoverTask, registryLeftoversTask);

                        result.Leftovers.AddRange(fileSystemLeftoverTask.Result.Leftovers);
                        result.Leftovers.AddRange(registryLeftoversTask.Result.Leftovers);
                        result.IsUsingTraces = registryLeftoversTask.Result.IsUsingTraces || fileSystemLeftoverTask.Result.IsUsingTraces;
                        // The combined result is Interrupted if either collector reports
                        // Interrupted, and Completed otherwise.
                        result.TaskResult =
                            fileSystemLeftoverTask.Result.TaskResult != TaskResult.Interrupted && registryLeftoversTask.Result.TaskResult != TaskResult.Interrupted ?
                            TaskResult.Completed : TaskResult.Interrupted;

                        // Tree items are matched to analytics by application view model, and items
                        // without one are skipped. An item with no children is reported as fully
                        // finished.
                        foreach (var currentTreeViewItem in this.treeViewLeftoversManager.CurrentTreeViewItems())
                        {
                            var currentAnalytics = analyticses.FirstOrDefault(
                                item =>
                                    {
                                        if (currentTreeViewItem.InstalledApplicationViewModel != null)
                                        {
                                            return item.ApplicationViewModel == currentTreeViewItem.InstalledApplicationViewModel;
                                        }
                                        return false;
                                    });
                            if (currentAnalytics != null)
                            {
                                switch (result.TaskResult)
                                {
                                    case TaskResult.None:
                                        break;
                                    case TaskResult.Completed:
                                        currentAnalytics.LeftoverSearchCompleted(currentTreeViewItem.Size);
                                        break;
                                    case TaskResult.Interrupted:
                                        currentAnalytics.LeftoverSearchInterruptedTime();
                                        break;
                                    case TaskResult.Error:
                                        currentAnalytics.LeftoverSearchInterruptedTime();
                                        currentAnalytics.LeftoverSearchInterruptedTime();
                                        break;
                                    default:
                                        throw new ArgumentOutOfRangeException();
                                }
                                if (currentTreeViewItem.Children.Count == 0)
                                {
                                    currentAnalytics.UninstallFullyFinished();
                                }
                            }
                        }

                        return result;
                    });
        }

        /// <summary>
        /// Handles the Uninstall command on the UI thread. The continuation runs on the thread pool
        /// and either closes the window, continues straight into the leftover search, or completes.
        /// </summary>
        private void StartUninstall(object obj)
        {
            this.StateUninstalling();

            var analytics = new MultiUninstallerProgramAnalytics();
            analytics.MultiUninstallStarted(this.SelectedForMultipleUninstall);

            var foundApplications = this.StartUninstall();
            foundApplications.ContinueWith(
                result =>
                    {
                        // Canceled comes from a token cancelled before the task started, or from
                        // ThrowIfCancellationRequested inside it.
                        if (result.Status == TaskStatus.Canceled)
                        {
                            this.Cancel();
                        }
                        else if (result.Status == TaskStatus.Faulted)
                        {
                            this.IsError = true;
                            this.Cancel();
                        }
                        else
                        {
                            this.IsCanSearchLefovers = result.Result;

                            analytics.MultiUninstallCompleted(this.SelectedForMultipleUninstall);
                            if (this.IsCanSearchLefovers)
                            {
                                this.SearchLeftovers(null);
                            }
                            else
                            {
                                this.StateCompleted();
                            }
                        }
                    });
        }

        /// <summary>
        /// Passing the token to StartNew lets an OperationCanceledException thrown with it end the
        /// task as Canceled.
        /// </summary>
        private Task<bool> StartUninstall()
        {
            return Task<bool>.Factory.StartNew(this.ThreadStartUninstall, this.cancellationToken);
        }

        private void StateCleaning()
        {
            this.SetState(ProgramUninstallerState.Cleaning);
        }

        /// <summary>
        /// Builds the results from the current selection and tree, publishes Completed, sends the
        /// status map, then records the usage flag in the user settings.
        /// </summary>
        private void StateCompleted()
        {
            this.MultipleUninstallerResultsViewModel = new MultipleUninstallerResultsViewModel(this.SelectedForMultipleUninstall, this.ProgramLeftovers, this.userSettings);
            this.SetState(ProgramUninstallerState.Completed);
            this.SendApplicationStatusChangedCallback();

            this.userSettings.MultiUninstallerWasFullyUsedAtOnce = true;
        }

        private void StateSearching()
        {
            this.SetState(ProgramUninstallerState.Searching);
            this.SetStateForChilds(ProgramUninstallerState.Searching);
        }

        /// <summary>
        /// Only the window-level state changes here. Each application's state is set as it is
        /// processed.
        /// </summary>
        private void StateUninstalling()
        {
            this.SetState(ProgramUninstallerState.Uninstalling);
        }

        private void StateWaitToClean()
        {
            this.SetState(ProgramUninstallerState.WaitToClean);
            this.SetStateForChilds(ProgramUninstallerState.WaitToClean);
        }

        private void StateWaitToSearch()
        {
            this.SetState(ProgramUninstallerState.WaitToSearch);
            this.SetStateForChilds(ProgramUninstallerState.WaitToSearch);
        }

        private void StateWaitToUninstall()
        {
            this.SetState(ProgramUninstallerState.WaitToUninstall);
            this.SetStateForChilds(ProgramUninstallerState.WaitToUninstall);
        }

        /// <summary>
        /// Processes applications one by one in sorted order, checking the token before each. When
        /// none ended up removed, the window is closed, but the method still returns. It returns
        /// true when any application can have its leftovers searched.
        /// </summary>
        private bool ThreadStartUninstall()
        {
            foreach (var application in this.SelectedForMultipleUninstall)
            {
                this.cancellationToken.ThrowIfCancellationRequested();
                this.CurrentWorkingItem = this.treeViewLeftoversManager.LeftoversModelFromApplication(application);

                this.ProcessApplicationUninstallation(application);

                // The one-second pause follows only programs that actually ran an uninstaller.
                if (!application.IsBroken)
                {
                    Thread.Sleep(1000);
                }
            }

            // An empty selection also satisfies All, so it closes the window too.
            if (this.SelectedForMultipleUninstall.All(application => application.IsRemoved == false))
            {
                this.Cancel();
            }

            return this.SelectedForMultipleUninstall.Any(selectedItem => selectedItem.CanSearchLeftovers);
        }

        /// <summary>
        /// Raised by the mapper while an uninstall is in progress, so the property notification can
        /// come from a background thread.
        /// </summary>
        private void UnistallTypeMapperWaitedProcessChanged(object source, UnistallTypeMapperEventArgs eventArgs)
        {
            this.UninstallWaitingText = eventArgs.WaitedProcessName;
        }

        #endregion
    }
}
