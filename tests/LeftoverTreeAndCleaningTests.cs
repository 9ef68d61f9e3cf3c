/*
 * Tests the leftover tree that TreeViewLeftoversManager builds, its cleaning, the results totals
 * and the open-item utility. The manager makes one root per program, and each fill adds a
 * file-system or registry group under the roots that receive items, nesting items by path. Check
 * marks spread up and down the tree, and Sort orders every level. The disintegrators then remove
 * the checked items from a real temp folder and HKCU key, which each instance creates under a GUID
 * name and Dispose removes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Alvario.Common.Uninstall.Leftovers;
using Alvario.Infrastructure;
using Alvario.Infrastructure.Interfaces;
using Alvario.Infrastructure.Uninstall;
using Alvario.Infrastructure.Uninstall.Interfaces;
using Alvario.Infrastructure.Uninstall.Leftovers;
using Alvario.Modules.Logging.Loggers;
using Alvario.Modules.Uninstall.ApplicationLeftovers;
using Alvario.Modules.Uninstall.Explorer;
using Alvario.Modules.Uninstall.InstalledProgram;
using Alvario.Modules.Uninstall.MultipleUninstaller;
using Alvario.Modules.Uninstall.ProgramLeftovers;
using Alvario.Modules.Uninstall.Utilities;
using Microsoft.Win32;
using Xunit;

namespace Alvario.Modules.Uninstall.Tests
{
    /// <summary>
    /// The leftovers tree as TreeViewLeftoversManager builds it from found items, and its cleaning
    /// as the batch uninstaller runs it. File paths use backslashes (run with MONO_IOMAP=all).
    /// </summary>
    public class LeftoverTreeAndCleaningTests : IDisposable
    {
        /// <summary>
        /// Names both the temp folder and the HKCU Software subkey; the locked-key test lowercases
        /// it to find the key's folder on disk.
        /// </summary>
        private readonly string id = "AlvTree" + Guid.NewGuid().ToString("N");
        private readonly string folder;
        private readonly string key;

        public LeftoverTreeAndCleaningTests()
        {
            this.folder = Path.Combine(Path.GetTempPath(), this.id);
            Directory.CreateDirectory(this.folder);
            // The full hive-prefixed form the leftover items carry; Value, Open and Exists use the
            // same subkey without the hive.
            this.key = @"HKEY_CURRENT_USER\Software\" + this.id;
        }

        public void Dispose()
        {
            if (Directory.Exists(this.folder))
            {
                Directory.Delete(this.folder, true);
            }

            // false: no exception when the test created no key.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\" + this.id, false);
        }

        [Fact]
        public void FillGroupsAndNestsEachProgramsItemsAndChecksThem()
        {
            // The third program gets no items, so its root must stay empty and unchecked.
            var programs = new[] { Program("a"), Program("b"), Program("c") };
            var manager = new TreeViewLeftoversManager(programs.ToList<IInstalledProgramViewModel>());
            var roots = manager.InitializeApplicationsRoot();
            Assert.Equal(programs.Select(p => p.Name), roots.Select(r => r.Name));
            // Program and root map to each other both ways.
            Assert.Same(programs[1], manager.ApplicationFromLeftoversModel(manager.LeftoversModelFromApplication(programs[1])));

            // Items arrive out of order and in mixed case: "a\SUB" must still nest under "A", and
            // two.txt under SUB, though parents come after their children.
            var files = new List<ILeftoverItemModel>
            {
                Item(programs[0], this.MakeFile(@"A\sub\two.txt", 20)),
                Item(programs[0], this.MakeDir(@"a\SUB")),
                Item(programs[0], this.MakeFile("loose.txt", 5)),
                Item(programs[0], this.MakeDir("A")),
                Item(programs[0], this.MakeFile(@"A\one.txt", 10)),
                Item(programs[1], this.MakeFile(@"B\three.txt", 7)),
            };
            // A value of K, K itself, a subkey given as "k\Sub", and a value whose key "Other" is
            // not an item.
            var keys = new List<ILeftoverItemModel>
            {
                Item(programs[0], this.key + @"\K", "v"),
                Item(programs[0], this.key + @"\K"),
                Item(programs[0], this.key + @"\k\Sub"),
                Item(programs[0], this.key + @"\Other", "w"),
            };

            // Each fill returns the roots that received items, in program order: two for files and
            // one for the registry.
            Assert.Equal(roots.Take(2), manager.FillTreeViewForFileSystem(files));
            Assert.Equal(roots.Take(1), manager.FillTreeViewForRegistry(keys));

            var root = roots[0];
            Assert.Equal("File system|Registry", Names(root));
            Assert.Equal(TrashType.FileSystem, root.Children[0].TrashType);
            Assert.Equal(TrashType.Registry, root.Children[1].TrashType);
            Assert.All(root.Children, group => Assert.Same(root, group.Parent));
            // Only items with no ancestor among the items sit directly in the group.
            Assert.Equal("loose.txt|A", Names(root.Children[0]));
            Assert.Equal("SUB|one.txt", Names(Node(root, "A")));
            Assert.Equal("two.txt", Names(Node(root, "SUB")));
            // w's key is not an item, so w sits directly in the registry group.
            Assert.Equal("K|w", Names(root.Children[1]));
            // The value and the subkey given with lowercase "k" both land under K.
            Assert.Equal("v|Sub", Names(Node(root, "K")));
            Assert.Equal("three.txt", Names(roots[1].Children[0]));
            Assert.Empty(roots[2].Children);

            Assert.Equal(TrashType.Folder, Node(root, "SUB").TrashType);
            Assert.Equal(TrashType.File, Node(root, "two.txt").TrashType);
            Assert.Equal(TrashType.RegistryKey, Node(root, "Sub").TrashType);
            Assert.Equal(TrashType.RegistryValue, Node(root, "w").TrashType);
            // Sizes are the byte lengths MakeFile wrote.
            Assert.Equal(new long[] { 10, 20, 5 }, new[] { "one.txt", "two.txt", "loose.txt" }.Select(n => Node(root, n).Size));

            // Worked counts: A counts A, SUB, two.txt and one.txt (4); the registry group counts
            // K, v, Sub and w (4).
            Assert.Equal(4, Node(root, "A").Count);
            Assert.Equal(4, root.Children[1].Count);
            Assert.Equal(root.Children.Sum(c => c.Count), root.Count);
            // 10 + 20 + 5 = 35; folders, keys and values add no size.
            Assert.Equal(35, root.Size);
            Assert.Equal(7, roots[1].Size);
            Assert.All(All(root).Concat(All(roots[1])), node => Assert.True(node.IsChecked));
            // The root with no items is not checked.
            Assert.False(roots[2].IsChecked);
        }

        [Fact]
        public void UncheckingAFileLeavesItsFolderAndRootPartlyChecked()
        {
            var program = Program("a");
            var root = Tree(
                program,
                new[] { Item(program, this.MakeDir("A")), Item(program, this.MakeFile(@"A\one.txt", 1)), Item(program, this.MakeFile(@"A\two.txt", 1)) },
                new[] { Item(program, this.key + @"\K") });

            // One of A's two files unchecked leaves A, the file-system group and the root partly
            // checked (null). The registry group is untouched.
            Node(root, "one.txt").IsChecked = false;
            Assert.Null(Node(root, "A").IsChecked);
            Assert.Null(root.Children[0].IsChecked);
            Assert.True(root.Children[1].IsChecked);
            Assert.Null(root.IsChecked);

            Node(root, "one.txt").IsChecked = true;
            // Checking the file again returns every node, the root included, to fully checked.
            Assert.All(All(root), node => Assert.True(node.IsChecked));
        }

        [Theory]
        [InlineData(SortEnum.ByAscending)]
        [InlineData(SortEnum.ByDescending)]
        public void SortOrdersEveryLevel(SortEnum order)
        {
            var program = Program("a");
            var root = Tree(
                program,
                new[] { Item(program, this.MakeFile("zz.txt", 1)), Item(program, this.MakeDir("A")), Item(program, this.MakeFile(@"A\y.txt", 1)), Item(program, this.MakeFile(@"A\b.txt", 1)), Item(program, this.MakeFile(@"A\m.txt", 1)), Item(program, this.MakeFile("mm.txt", 1)) },
                new[] { Item(program, this.key + @"\K") });

            // A single call on the root must sort the groups and every folder below them.
            root.Sort(node => node.Name, order);

            Assert.All(All(root).Where(node => node.Children.Count > 0), node =>
            {
                var names = node.Children.Select(child => child.Name).ToList();
                var sorted = order == SortEnum.ByAscending ? names.OrderBy(n => n) : names.OrderByDescending(n => n);
                Assert.Equal(sorted, names);
            });
        }

        [Fact]
        public void CleaningTwoProgramsRemovesOnlyWhatIsChecked()
        {
            var a = Program("a");
            var b = Program("b");
            var manager = new TreeViewLeftoversManager(new List<IInstalledProgramViewModel> { a, b });
            var roots = manager.InitializeApplicationsRoot();
            // A file and a key created but never given as items, so cleaning must leave them.
            this.Keep("keep.txt");
            this.Value(@"Keep", "k");
            manager.FillTreeViewForFileSystem(new List<ILeftoverItemModel>
            {
                Item(a, this.MakeDir("A")), Item(a, this.MakeFile(@"A\a1.txt", 1)), Item(a, this.MakeFile(@"A\a2.txt", 1)),
                Item(a, this.MakeDir("B")), Item(a, this.MakeFile(@"B\b1.txt", 1)), Item(a, this.MakeFile(@"B\b2.txt", 1)),
                Item(b, this.MakeFile(@"deep\x\y\f.txt", 1)),
            });
            // Tree has subkeys that are not items; removing the Tree key must take them too.
            this.Value(@"Tree\Sub\Deep", "d");
            this.Value("V", "v1");
            this.Value("W", "w1");
            // W gets two values, of which only w1 will be unchecked.
            this.Value("W", "w2");
            // Both keys are given as traced items below; the empty one is removed, while the one
            // with a value keeps it.
            this.Value("TracedEmpty", null);
            this.Value("TracedFull", "t");
            manager.FillTreeViewForRegistry(new List<ILeftoverItemModel>
            {
                Item(a, this.key + @"\Tree"), Item(a, this.key + @"\V", "v1"),
                Item(a, this.key + @"\W", "w1"), Item(a, this.key + @"\W", "w2"),
                Item(b, this.key + @"\TracedEmpty", null, true), Item(b, this.key + @"\TracedFull", null, true),
            });
            // An unchecked file keeps its folder B; an unchecked value keeps its key W.
            Node(roots[0], "b2.txt").IsChecked = false;
            Node(roots[0], "w1").IsChecked = false;

            // Each root is cleaned in turn, registry first, as Clean runs it.
            var results = roots.SelectMany(root => Clean(root, CancellationToken.None)).ToList();

            Assert.All(results, result => Assert.Equal(TaskResult.Completed, result.TaskResult));
            Assert.All(results, result => Assert.False(result.RemoveAfterReboot));
            Assert.False(Directory.Exists(this.Real("A")));
            Assert.Equal(new[] { "b2.txt" }, Directory.GetFileSystemEntries(this.Real("B")).Select(Path.GetFileName));
            // b's only item is a file three folders deep, yet the emptied "deep" folder is removed
            // and reported among the removed items.
            Assert.False(Directory.Exists(this.Real("deep")));
            Assert.True(File.Exists(this.Real("keep.txt")));
            Assert.Contains(results.SelectMany(r => r.ProgramLeftovers), item => item.Name == this.Win("deep"));

            Assert.False(this.Exists("Tree"));
            Assert.False(this.Exists("V"));
            // Only the unchecked value is left in W.
            Assert.Equal(new[] { "w1" }, this.Open("W").GetValueNames());
            Assert.False(this.Exists("TracedEmpty"));
            Assert.Equal(new[] { "t" }, this.Open("TracedFull").GetValueNames());
            Assert.True(this.Exists("Keep"));
        }

        [Fact]
        public void AFolderThatCannotBeDeletedIsListedForReboot()
        {
            var program = Program("a");
            var root = Tree(program, new[] { Item(program, this.MakeDir("C")), Item(program, this.MakeFile(@"C\c.txt", 1)) }, new ILeftoverItemModel[0]);
            // Created after the tree was filled, so C is not empty when its turn comes.
            this.Keep(@"C\appeared-after-search.txt");

            // Index 1 is the file-system result.
            var result = Clean(root, CancellationToken.None)[1];

            Assert.Equal(TaskResult.Completed, result.TaskResult);
            // C cannot be removed now, so it is listed for removal after reboot; its checked file
            // is still deleted.
            Assert.True(result.RemoveAfterReboot);
            Assert.Contains(Node(root, "C"), result.ProgramLeftovers);
            Assert.False(File.Exists(this.Real(@"C\c.txt")));
            Assert.True(Directory.Exists(this.Real("C")));
        }

        [Fact]
        public void AKeyThatCannotBeDeletedIsLoggedAsAnError()
        {
            var program = Program("a");
            this.Value("Locked", null);
            var root = Tree(program, new ILeftoverItemModel[0], new[] { Item(program, this.key + @"\Locked") });
            // The log's length is read before cleaning, so only text written during this test is
            // checked.
            var log = LoggerBase<LoggersUm>.Current.LogFile;
            var logged = File.Exists(log) ? File.ReadAllText(log).Length : 0;
            // Mono keeps each registry key as a folder under the home directory, with lowercased
            // names.
            var locked = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), ".mono", "registry", "CurrentUser", "software", this.id.ToLowerInvariant(), "locked");

            // Immutable, its registry folder cannot be deleted, not even by root.
            Chattr("+i", locked);
            try
            {
                Clean(root, CancellationToken.None);
            }
            finally
            {
                // In finally, so Dispose can delete the key even if cleaning throws.
                Chattr("-i", locked);
            }

            Assert.True(this.Exists("Locked"));
            var written = File.ReadAllText(log).Substring(logged);
            // The failure is logged, the key stays, and no removal is logged for it.
            Assert.Contains("ERROR Error in RemoveLeftover().", written);
            Assert.DoesNotContain("Removed: ", written);
        }

        [Fact]
        public void ACancelledCleanIsInterruptedAndRemovesNothing()
        {
            var program = Program("a");
            this.Value("K", "v");
            var root = Tree(program, new[] { Item(program, this.MakeFile("f.txt", 1)) }, new[] { Item(program, this.key + @"\K") });

            // A token created already cancelled: both disintegrators report Interrupted and delete
            // nothing.
            var results = Clean(root, new CancellationToken(true));

            Assert.All(results, result => Assert.Equal(TaskResult.Interrupted, result.TaskResult));
            Assert.True(File.Exists(this.Real("f.txt")));
            Assert.True(this.Exists("K"));
        }

        [Fact]
        public void ResultsSumRemovedProgramsAndCheckedLeavesAndSplitTheKeptRoots()
        {
            var programs = Enumerable.Range(0, 7).Select(i => Program("p" + i)).ToList();
            // The one program not removed: its root is left out of both lists and its size is not
            // counted.
            programs[2].IsRemoved = false;
            var manager = new TreeViewLeftoversManager(programs.ToList<IInstalledProgramViewModel>());
            var roots = manager.InitializeApplicationsRoot();
            manager.FillTreeViewForFileSystem(new List<ILeftoverItemModel>
            {
                Item(programs[0], this.MakeDir("F")), Item(programs[0], this.MakeFile(@"F\f1.txt", 10)), Item(programs[0], this.MakeFile(@"F\f2.txt", 20)),
            });
            manager.FillTreeViewForRegistry(new List<ILeftoverItemModel> { Item(programs[0], this.key + @"\R") });
            Node(roots[0], "f2.txt").IsChecked = false;
            var settings = new UserSettings { TotalCleaned = 100 };

            var results = new MultipleUninstallerResultsViewModel(
                programs.ToList<IInstalledProgramViewModel>(),
                new ObservableCollection<ILeftoverItemHierarchicalModel>(roots),
                settings);

            Assert.Equal(6, results.TotalApplicationsUninstalled);
            // Six removed programs of size 1000 each give 6000, plus 10 for the checked f1.txt,
            // since f2.txt is unchecked.
            Assert.Equal(6 * 1000 + 10, results.TotalCleanedSize);
            // f1.txt, and the registry group with its key R.
            Assert.Equal(3, results.TotalCleanedCount);
            // The kept roots of removed programs are split into two lists: the first five, then
            // the rest.
            Assert.Equal(new[] { 0, 1, 3, 4, 5 }.Select(i => roots[i]), results.UninstalledApplicationsFirst);
            Assert.Equal(new[] { roots[6] }, results.UninstalledApplicationsSecond);
            // The cleaned size is added to the stored total.
            Assert.Equal(100 + 6010, settings.TotalCleaned);
        }

        [Theory]
        [InlineData(TrashType.Folder)]
        [InlineData(TrashType.File)]
        [InlineData(TrashType.RegistryKey)]
        public void OpenItemStartsExplorerOrTheRegistryEditor(TrashType type)
        {
            var bin = new DirectoryInfo(Path.GetDirectoryName(new Uri(typeof(LeftoverTreeAndCleaningTests).Assembly.CodeBase).LocalPath));
            // Walks up from the test assembly's folder to the one holding the solution file.
            while (!File.Exists(Path.Combine(bin.FullName, "Alvario.Uninstall.slnx")))
            {
                bin = bin.Parent;
            }

            // Puts the repository's stubs/bin folder first on PATH and passes the log path in
            // STUBS_LOG, so the programs the utility starts are found there and write their
            // arguments to that log.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(bin.FullName, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
            var log = Path.Combine(this.folder, "stubs.log");
            Environment.SetEnvironmentVariable("STUBS_LOG", log);
            this.MakeFile(@"D\e.txt", 1);
            var path = type == TrashType.Folder ? this.Real("D") : type == TrashType.File ? this.Real(@"D\e.txt") : this.key + @"\Open";

            new WindowsOpenItemUtility().OpenItemInWindows(new ProgramLeftoversHierarchicalModel(type, new LeftoverItemModel(path, "item", false, null)));

            // Waits up to 100 × 50 ms = 5 s for the started process to write the log.
            for (var wait = 0; wait < 100 && !File.Exists(log); wait++)
            {
                Thread.Sleep(50);
            }

            // A folder is passed as its path, a file as "/select, " plus the path, and a registry
            // key with no argument.
            var expected = type == TrashType.Folder ? path : type == TrashType.File ? "/select, " + path : string.Empty;
            Assert.Equal(new[] { expected }, File.ReadAllLines(log));
            if (type == TrashType.RegistryKey)
            {
                using var regedit = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Applets\Regedit", true);
                // The registry editor is pointed at the key through the LastKey value, which is
                // then deleted.
                Assert.Equal(path, regedit.GetValue("LastKey"));
                regedit.DeleteValue("LastKey");
            }
        }

        private static InstalledProgramViewModel Program(string name)
        {
            // The GUID keeps names unique across tests. Size 1000 is what the results totals count
            // for each removed program.
            var model = new InstalledProgramModel { Id = name, Name = name + " " + Guid.NewGuid(), Types = UninstallTypes.Win32, Size = 1000 };
            return new InstalledProgramViewModel(model) { IsRemoved = true };
        }

        private static LeftoverItemModel Item(IInstalledProgramViewModel program, string path, string valueName = null, bool isFromTrace = false)
        {
            // The value name, when given, is both the item's name and its value; otherwise the
            // name is the last backslash segment of the path.
            return new LeftoverItemModel(path, valueName ?? path.Substring(path.LastIndexOf('\\') + 1), isFromTrace, valueName)
            {
                LeftoverHolder = program.InstalledProgramModel,
            };
        }

        private static ApplicationRootLeftoverHierarchicalModel Tree(IInstalledProgramViewModel program, IEnumerable<ILeftoverItemModel> files, IEnumerable<ILeftoverItemModel> keys)
        {
            var manager = new TreeViewLeftoversManager(new List<IInstalledProgramViewModel> { program });
            // A single program, so its root is the only one.
            var root = manager.InitializeApplicationsRoot()[0];
            manager.FillTreeViewForFileSystem(files.ToList());
            manager.FillTreeViewForRegistry(keys.ToList());
            return root;
        }

        /// <summary>
        /// One root's cleaning as MultipleUninstallerViewModel.StartCleanLeftovers runs it: registry, then files.
        /// </summary>
        private static LeftoversDisintegratorResult[] Clean(ILeftoverItemHierarchicalModel root, CancellationToken token)
        {
            // Index 0 is the registry result and index 1 the file-system result.
            return new[]
            {
                new LeftoversRegistryDisintegrator().RemoveLeftovers(root.Children.Where(child => child.TrashType == TrashType.Wow6432Key).ToList(), token),
                new LeftoversFileSystemDisintegrator().RemoveLeftovers(root.Children.Where(child => child.TrashType == TrashType.File).ToList(), token),
            };
        }

        private static void Chattr(string flag, string path)
        {
            // Runs chattr directly, without a shell, and waits for it to finish.
            Process.Start(new ProcessStartInfo("chattr", $"{flag} \"{path}\"") { UseShellExecute = false })!.WaitForExit();
        }

        private static IEnumerable<ILeftoverItemHierarchicalModel> All(ILeftoverItemHierarchicalModel node)
        {
            // Pre-order: the node, then each child's subtree.
            return new[] { node }.Concat(node.Children.SelectMany(All));
        }

        private static ILeftoverItemHierarchicalModel Node(ILeftoverItemHierarchicalModel root, string name)
        {
            // Single throws when a name is missing or repeated, so names in each tree must be
            // unique; "SUB" and "Sub" differ by case.
            return All(root).Single(node => node.Name == name);
        }

        private static string Names(ILeftoverItemHierarchicalModel node)
        {
            return string.Join("|", node.Children.Select(child => child.Name));
        }

        /// <summary>
        /// The form used on disk, with backslashes turned into "/".
        /// </summary>
        private string Real(string relative) => Path.Combine(this.folder, relative.Replace('\\', '/'));

        /// <summary>
        /// The backslash form that leftover items carry and the tree splits on.
        /// </summary>
        private string Win(string relative) => Path.Combine(this.folder, relative).Replace('/', '\\');

        private string MakeDir(string relative)
        {
            Directory.CreateDirectory(this.Real(relative));
            return this.Win(relative);
        }

        private string MakeFile(string relative, int length)
        {
            // Creates the parent folder first; its path is converted to "/" so GetDirectoryName
            // can find it.
            this.MakeDir(Path.GetDirectoryName(relative.Replace('\\', '/')));
            // Zero bytes of the given length, so the node's Size equals length.
            File.WriteAllBytes(this.Real(relative), new byte[length]);
            return this.Win(relative);
        }

        /// <summary>
        /// A file that exists on disk but is given to no item.
        /// </summary>
        private void Keep(string relative) => this.MakeFile(relative, 1);

        private void Value(string subkey, string name)
        {
            // CreateSubKey also opens an existing key, so calling Value twice adds a second value
            // to the same key.
            using var created = Registry.CurrentUser.CreateSubKey($@"Software\{this.id}\{subkey}");
            if (name != null)
            {
                created.SetValue(name, "x");
            }
        }

        /// <summary>
        /// Returns null when the subkey is missing.
        /// </summary>
        private RegistryKey Open(string subkey) => Registry.CurrentUser.OpenSubKey($@"Software\{this.id}\{subkey}");

        private bool Exists(string subkey)
        {
            using var opened = this.Open(subkey);
            return opened != null;
        }

        /// <summary>
        /// In memory, so the test can read what the results view model adds to TotalCleaned.
        /// </summary>
        private class UserSettings : IUserSettings
        {
            public long TotalCleaned { get; set; }

            public bool MultiUninstallerWasFullyUsedAtOnce { get; set; }
        }
    }
}
