/*
 * Runs the module as the host does: UninstallModule registers it into a Unity container, and a
 * shared background thread serves as the UI dispatcher. Each test writes uninstall entries under a
 * random id prefix into the registry, and store package folders into a temporary folder named by
 * WINDOWSAPPS. It then calls Refresh, which waits for a scan that shows all items, and View, which
 * copies the list on the UI thread. Dispose deletes the keys that WriteEntry recorded and the
 * folder; the constructor deletes the explorer's list file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using Alvario.Common.DispatherUtilities;
using Alvario.Common.Uninstall.Parser;
using Alvario.Infrastructure.Uninstall;
using Alvario.Infrastructure.Uninstall.EventArgs;
using Alvario.Infrastructure.Uninstall.Interfaces;
using Alvario.Modules.Uninstall;
using Alvario.Modules.Uninstall.AvailablePrograms;
using Alvario.Modules.Uninstall.Common;
using Alvario.Modules.Uninstall.Explorer;
using Alvario.Modules.Uninstall.InstalledProgram;
using Alvario.Modules.Uninstall.Utilities;
using Microsoft.Win32;
using Unity;
using Xunit;

namespace Alvario.Modules.Uninstall.Tests
{
    /// <summary>
    /// The module as the host loads it: registered into a container, with a UI dispatcher thread.
    /// </summary>
    public class AvailableProgramsTests : IDisposable
    {
        /// <summary>
        /// Used under both hives. 32-bit entries live under the WOW6432Node copy of this path.
        /// </summary>
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        /// <summary>
        /// Eight hex characters. Key names are the id plus the name with no space, while display
        /// names put a space between them, so each test finds only its own entries among everything
        /// else in the hives.
        /// </summary>
        private readonly string id = "T" + Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly string windowsApps = Path.Combine(Path.GetTempPath(), "apps-" + Guid.NewGuid().ToString("N"));
        private readonly List<Action> cleanups = new List<Action>();
        private readonly UnityContainer container = new UnityContainer();

        /// <summary>
        /// Runs once for the class, so every test shares one UI thread.
        /// </summary>
        static AvailableProgramsTests()
        {
            UiThread.Start();
        }

        public AvailableProgramsTests()
        {
            // Refresh writes the programs it finds to this file, as the tests below read. Deleting
            // it keeps an earlier test's list out.
            File.Delete(InstalledProgramsExplorer.ListFile);
            Directory.CreateDirectory(this.windowsApps);
            // Process-wide. The store package lookup reads the folder this names whenever it lists
            // packages.
            Environment.SetEnvironmentVariable("WINDOWSAPPS", this.windowsApps);
            new UninstallModule().Register(this.container);
        }

        public void Dispose()
        {
            // Deletes each registry key that WriteEntry added, before the package folder goes.
            this.cleanups.ForEach(cleanup => cleanup());
            Directory.Delete(this.windowsApps, true);
            Environment.SetEnvironmentVariable("WINDOWSAPPS", null);
        }

        [Fact]
        public void RegisterSharesTheListAndTheNamedEventSource()
        {
            // The view model and the explorer are single instances. The event source is shared
            // only under the name "uninstall-event-source"; resolving it without a name gives
            // another instance.
            Assert.Same(this.container.Resolve<IAvailableProgramsViewModel>(), this.container.Resolve<IAvailableProgramsViewModel>());
            Assert.Same(this.container.Resolve<ICommonInstalledProgramsExplorer>(), this.container.Resolve<ICommonInstalledProgramsExplorer>());
            var shared = this.container.Resolve<IEventSource>("uninstall-event-source");
            Assert.Same(shared, this.container.Resolve<IEventSource>("uninstall-event-source"));
            Assert.NotSame(shared, this.container.Resolve<IEventSource>());
        }

        [Fact]
        public void RefreshListsWin32EntriesAndStoreAppsAndLeavesOutHiddenOnes()
        {
            // The display name carries a version and an architecture, which ShortName drops. The
            // quoted uninstall path splits from its arguments, and the DWORD WindowsInstaller 1
            // comes back as "1". EstimatedSize is in KiB, so 300 becomes 307200 bytes.
            this.WriteEntry(Registry.LocalMachine, UninstallKey, "Machine", new Dictionary<string, object>
            {
                ["DisplayName"] = $"{this.id} Machine 2.1.0 (x64)", ["DisplayVersion"] = "2.1.0", ["Publisher"] = "Contoso",
                ["InstallLocation"] = @"C:\Program Files\Machine", ["UninstallString"] = "\"/bin/true\" /S /quiet",
                ["WindowsInstaller"] = 1, ["DisplayIcon"] = @"C:\icon.ico,0", ["EstimatedSize"] = 300
            });
            // A bare MsiExec.exe resolves into the system directory, ReleaseType "Security Update"
            // labels the entry WindowsUpdates, and this key under WOW6432Node reads as x86.
            this.WriteEntry(Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall", "Wow", new Dictionary<string, object>
            {
                ["DisplayName"] = $"{this.id} Wow", ["UninstallString"] = "MsiExec.exe /X{1234}", ["ReleaseType"] = "Security Update"
            });
            // Unquoted, this string still splits into the file and "/SILENT". The Windows path
            // does not exist here, so the program is broken and its Types is None.
            this.WriteEntry(Registry.CurrentUser, UninstallKey, "User", new Dictionary<string, object>
            {
                ["DisplayName"] = $"{this.id} User", ["UninstallString"] = @"C:\Apps\User\unins000.exe /SILENT"
            });
            // SystemComponent 1 hides an entry, and the next entry has no DisplayName; neither one
            // is listed.
            this.WriteEntry(Registry.CurrentUser, UninstallKey, "Hidden", new Dictionary<string, object>
            {
                ["DisplayName"] = $"{this.id} Hidden", ["SystemComponent"] = 1
            });
            this.WriteEntry(Registry.CurrentUser, UninstallKey, "Nameless", new Dictionary<string, object> { ["DisplayVersion"] = "1.0" });
            // The folder name's parts are name, version, architecture, an empty resource id and
            // publisher. The full folder name becomes the Id and NameRaw, and "X64" comes back
            // lowercased.
            var storeApp = $"{this.id}.Notes_1.2.3.0_X64__8wekyb3d8bbwe";
            Directory.CreateDirectory(Path.Combine(this.windowsApps, storeApp));

            // ToDictionary also checks that no two programs share an Id.
            var programs = this.Refresh().ToDictionary(program => program.InstalledProgramModel.Id);

            Assert.DoesNotContain(this.id + "hidden", programs.Keys, StringComparer.OrdinalIgnoreCase);
            Assert.DoesNotContain(this.id + "nameless", programs.Keys, StringComparer.OrdinalIgnoreCase);

            var machine = programs.Single(pair => pair.Key.Equals(this.id + "Machine", StringComparison.OrdinalIgnoreCase)).Value;
            var model = machine.InstalledProgramModel;
            Assert.Equal($"{this.id} Machine 2.1.0 (x64)", model.NameRaw);
            Assert.Equal($"{this.id} Machine", model.ShortName);
            Assert.Equal(("2.1.0", "Contoso", @"C:\Program Files\Machine"), (model.Version, model.Publisher, model.InstallLocation));
            Assert.Equal(("/bin/true", "/S /quiet", "1", @"C:\icon.ico,0"), (model.UninstallFileString, model.Arguments, model.WindowsInstaller, model.DisplayIcon));
            Assert.Equal((300L * 1024, "x64", UninstallTypes.Win32, UninstallLabels.None), (model.Size, model.TargetPlatform, model.Types, model.Labels));
            Assert.StartsWith(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\", model.RegistryPath);
            // WindowsInstaller "1" makes the view model's Types WindowsInstaller, though the
            // model's stays Win32. /bin/true exists, so the program is not broken.
            Assert.Equal((UninstallTypes.WindowsInstaller, false, true), (machine.Types, machine.IsBroken, machine.IsWin32));

            var wow = programs.Single(pair => pair.Key.Equals(this.id + "Wow", StringComparison.OrdinalIgnoreCase)).Value;
            Assert.Equal(("x86", UninstallLabels.WindowsUpdates, "/X{1234}"), (wow.InstalledProgramModel.TargetPlatform, wow.Labels, wow.InstalledProgramModel.Arguments));
            Assert.Equal(Path.Combine(Environment.SystemDirectory, "MsiExec.exe"), wow.InstalledProgramModel.UninstallFileString);

            var user = programs.Single(pair => pair.Key.Equals(this.id + "User", StringComparison.OrdinalIgnoreCase)).Value;
            Assert.Equal((@"C:\Apps\User\unins000.exe", "/SILENT"), (user.InstalledProgramModel.UninstallFileString, user.InstalledProgramModel.Arguments));
            Assert.Equal((true, UninstallTypes.None), (user.IsBroken, user.Types));

            var store = programs[storeApp];
            Assert.Equal(($"{this.id}.Notes", storeApp, "1.2.3.0", "x64", UninstallTypes.WinStore), (store.Name, store.InstalledProgramModel.NameRaw, store.InstalledProgramModel.Version, store.InstalledProgramModel.TargetPlatform, store.InstalledProgramModel.Types));
            // A store app's model Types is WinStore, while the view model reports Generic.
            Assert.Equal((true, false, UninstallTypes.Generic), (store.IsWinStore, store.IsBroken, store.Types));
        }

        [Fact]
        public void SecondRefreshDropsADeletedEntryFromTheViewAndTheFile()
        {
            this.WriteEntry(Registry.CurrentUser, UninstallKey, "Kept", new Dictionary<string, object> { ["DisplayName"] = $"{this.id} Kept" });
            this.WriteEntry(Registry.CurrentUser, UninstallKey, "Gone", new Dictionary<string, object> { ["DisplayName"] = $"{this.id} Gone" });
            Assert.Contains(this.Refresh(), program => program.Name == $"{this.id} Gone");
            Assert.Contains($"{this.id} Gone", File.ReadAllText(InstalledProgramsExplorer.ListFile));

            Registry.CurrentUser.DeleteSubKeyTree($@"{UninstallKey}\{this.id}Gone");
            var programs = this.Refresh();

            Assert.Contains(programs, program => program.Name == $"{this.id} Kept");
            Assert.DoesNotContain(programs, program => program.Name == $"{this.id} Gone");
            // The second scan also rewrites the list file without the deleted entry.
            Assert.DoesNotContain($"{this.id} Gone", File.ReadAllText(InstalledProgramsExplorer.ListFile));
        }

        [Fact]
        public void RefreshDropsWhatThePreviousScanStillHadQueued()
        {
            this.WriteEntry(Registry.CurrentUser, UninstallKey, "Once", new Dictionary<string, object> { ["DisplayName"] = $"{this.id} Once" });
            // Cast to the concrete class to reach Temp and IsScanning.
            var availablePrograms = (AvailableProgramsViewModel)this.container.Resolve<IAvailableProgramsViewModel>();
            using var gate = new ManualResetEventSlim();
            availablePrograms.Refresh();
            // Queues a call that blocks the UI thread until the gate opens, so anything the scan
            // hands to the dispatcher waits behind it.
            DispatcherHelper.BeginInvoke(DispatcherPriority.Normal, gate.Wait, true);

            // The first scan ends while the programs that it found wait behind the held UI thread.
            var queued = false;
            // Polls every 100 ms until the first scan has ended with "Once" still in Temp, that
            // is, found but not yet moved to the view. Temp is read under a lock on itself.
            while (!queued)
            {
                Thread.Sleep(100);
                lock (availablePrograms.Temp) queued = !availablePrograms.IsScanning && availablePrograms.Temp.Any(program => program.Name == $"{this.id} Once");
            }

            using var completed = new ManualResetEventSlim();
            availablePrograms.ScanCompleted += (sender, e) =>
            {
                // Only the full completion of the second session counts; the first scan's
                // completion is ignored.
                if (e.ShowAllItems && e.SesionId == 2) completed.Set();
            };
            availablePrograms.Refresh();
            // The second refresh starts while the first scan's results are still queued, and only
            // then is the UI thread released.
            gate.Set();

            Assert.True(completed.Wait(TimeSpan.FromSeconds(30)));
            // Exactly one "Once": the stale queue of the first scan adds no duplicate.
            Assert.Single(this.View(), program => program.Name == $"{this.id} Once");
        }

        [Fact]
        public void SelectedInstalledProgramMarksTheMatchByNameIgnoringCase()
        {
            this.WriteEntry(Registry.CurrentUser, UninstallKey, "Pick", new Dictionary<string, object> { ["DisplayName"] = $"{this.id} Pick" });
            this.Refresh();
            var availablePrograms = this.container.Resolve<IAvailableProgramsViewModel>();

            // Matches by name ignoring case, marks the match as selected and returns it. An
            // unknown name gives null.
            var selected = availablePrograms.SelectedInstalledProgram(new InstalledProgramModel { Name = $"{this.id} PICK" });

            Assert.Equal($"{this.id} Pick", selected.Name);
            Assert.True(selected.IsSelectedItem);
            Assert.Null(availablePrograms.SelectedInstalledProgram(new InstalledProgramModel { Name = $"{this.id} Unknown" }));
        }

        [Fact]
        public void RemoveUninstallObjectRangeDropsProgramsFromTheViewAndTheFile()
        {
            this.WriteEntry(Registry.CurrentUser, UninstallKey, "Removed", new Dictionary<string, object> { ["DisplayName"] = $"{this.id} Removed" });
            this.WriteEntry(Registry.CurrentUser, UninstallKey, "Kept", new Dictionary<string, object> { ["DisplayName"] = $"{this.id} Kept" });
            Directory.CreateDirectory(Path.Combine(this.windowsApps, $"{this.id}.Store_1.0.0.0_x64__8wekyb3d8bbwe"));
            var programs = this.Refresh();
            var removed = programs.Single(program => program.Name == $"{this.id} Removed").InstalledProgramModel;
            var store = programs.Single(program => program.Name == $"{this.id}.Store").InstalledProgramModel;
            var availablePrograms = this.container.Resolve<IAvailableProgramsViewModel>();
            var reported = new List<long>();
            availablePrograms.UninstallCompleted += (sender, e) => reported.Add(e.Count);

            // Removes a Win32 program and a store program in one call. UninstallCompleted fires
            // once, with the count left in the view.
            availablePrograms.RemoveUninstallObjectRange(1, new List<IInstalledProgramModel> { removed, store });

            var view = this.View();
            Assert.DoesNotContain(view, program => program.Name == removed.Name || program.Name == store.Name);
            Assert.Equal(new long[] { view.Count }, reported);
            Assert.DoesNotContain(removed.Name, File.ReadAllText(InstalledProgramsExplorer.ListFile));
        }

        [Fact]
        public void TypesComparerOrdersByWeightThenName()
        {
            // Expected order: the two Win32 entries without a usable uninstaller come first, by
            // name ignoring case ("A broken" before "b broken"). Then come generic, then
            // brokenUpdate, whose WindowsUpdates label puts it behind generic, then named. named
            // differs from generic only by its name yet sorts after both, so its weight does not
            // come from its type alone.
            var broken = new InstalledProgramViewModel(new InstalledProgramModel { Name = "b broken", Types = UninstallTypes.Win32, UninstallFileString = "/no/such/file" });
            var brokenUpdate = new InstalledProgramViewModel(new InstalledProgramModel { Name = "a update", Types = UninstallTypes.Win32, Labels = UninstallLabels.WindowsUpdates });
            var generic = new InstalledProgramViewModel(new InstalledProgramModel { Name = "c", Types = UninstallTypes.WinStore });
            var named = new InstalledProgramViewModel(new InstalledProgramModel { Name = "Borland C++Builder 6", Types = UninstallTypes.WinStore });
            var alsoBroken = new InstalledProgramViewModel(new InstalledProgramModel { Name = "A broken", Types = UninstallTypes.Win32 });
            var programs = new List<IInstalledProgramViewModel> { named, brokenUpdate, generic, broken, alsoBroken };

            programs.Sort(new InstalledProgramsTypesComparer());

            Assert.Equal(new IInstalledProgramViewModel[] { alsoBroken, broken, generic, brokenUpdate, named }, programs);
        }

        [Theory]
        [InlineData("7-Zip 19.00 (x64)", "7-Zip")]
        [InlineData("Notepad++ 8.4.2 64-bit  [beta]", "Notepad++")]
        [InlineData("Python 3.11.4 x86   Launcher", "Python Launcher")]
        [InlineData("Microsoft Office 2016", "Microsoft Office 2016")]
        public void ClearProgramNameLeavesTheName(string name, string cleared)
        {
            // Version numbers, architecture tags and bracketed parts are dropped and runs of
            // spaces are closed up. A lone number without dots, as in the last case, is kept.
            Assert.Equal(cleared, ProgramNameParser.ClearProgramName(name));
        }

        [Fact]
        public void EventSourceRaisesItsEvents()
        {
            var eventSource = this.container.Resolve<IEventSource>("uninstall-event-source");
            var explorerArgs = new InstalledProgramsExplorerEventArgs(ExplorerState.ScanCompleted, 3, new List<IInstalledProgramModel>());
            var removeArgs = new UninstallObjectEventArgs();
            var raised = new List<EventArgs>();
            eventSource.InstalledProgramsExplorerEvent += (sender, e) => raised.Add(e);
            eventSource.RemoveUninstallObjectEvent += (sender, e) => raised.Add(e);

            eventSource.RaiseInstalledProgramsExplorerEvent(explorerArgs);
            eventSource.RaiseRemoveUninstallObjectEvent(removeArgs);

            // Both handlers get the very argument objects passed in, in the order they were
            // raised.
            Assert.Equal(new EventArgs[] { explorerArgs, removeArgs }, raised);
        }

        private void WriteEntry(RegistryKey hive, string keyPath, string name, Dictionary<string, object> values)
        {
            var subKey = $@"{keyPath}\{this.id}{name}";
            using (var key = hive.CreateSubKey(subKey))
            {
                // SetValue picks the registry type from the .NET type: an int becomes a DWORD and
                // a string a string value.
                foreach (var value in values) key.SetValue(value.Key, value.Value);
            }

            // false means no error when the test has already deleted the key itself.
            this.cleanups.Add(() => hive.DeleteSubKeyTree(subKey, false));
        }

        private List<IInstalledProgramViewModel> Refresh()
        {
            var availablePrograms = this.container.Resolve<IAvailableProgramsViewModel>();
            using var completed = new ManualResetEventSlim();
            // Subscribed before Refresh so a fast scan is not missed. Completions that do not show
            // all items are ignored.
            EventHandler<ScanCompletedEventArgs> onScanCompleted = (sender, e) =>
            {
                if (e.ShowAllItems) completed.Set();
            };
            availablePrograms.ScanCompleted += onScanCompleted;
            availablePrograms.Refresh();
            // A scan that takes longer than 30 seconds fails the test.
            Assert.True(completed.Wait(TimeSpan.FromSeconds(30)));
            // Unsubscribing keeps later scans from setting the event after using has disposed it.
            availablePrograms.ScanCompleted -= onScanCompleted;
            return this.View();
        }

        private List<IInstalledProgramViewModel> View()
        {
            var view = new List<IInstalledProgramViewModel>();
            // ContextIdle is below Normal, so work already queued on the UI thread at normal
            // priority runs before the copy is taken.
            DispatcherHelper.Invoke(DispatcherPriority.ContextIdle, () => view.AddRange(this.container.Resolve<IAvailableProgramsViewModel>().View), true);
            return view;
        }
    }

    /// <summary>
    /// The host's UI thread: a dispatcher that DispatcherHelper hands the view models' work to.
    /// </summary>
    internal static class UiThread
    {
        public static void Start()
        {
            // Another test class may have started the UI thread already.
            if (DispatcherHelper.UIDispatcher != null) return;

            using var ready = new ManualResetEventSlim();
            new Thread(() =>
            {
                // DispatcherHelper gets this thread's dispatcher before ready is set, so tests
                // never find it unset. Dispatcher.Run then serves work until the process ends,
                // since the thread is a background thread.
                DispatcherHelper.Initialize(Dispatcher.CurrentDispatcher);
                ready.Set();
                Dispatcher.Run();
            }) { IsBackground = true }.Start();
            ready.Wait();
        }
    }
}
