/*
 * Tests the leftover search end to end. Installed-program view models are given same-publisher and
 * same-short-name flags and turned into anchored name patterns and allowed folders. The collector
 * then searches real files and folders under the temp, AppData and LocalAppData folders, HKCU
 * keys, and trace entries stored in a LiteDB database under the common application data folder.
 * Every name carries a fresh GUID so patterns match only what the test made. Each instance records
 * every folder, file, top key and database id it creates, and Dispose removes exactly those.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Alvario.Common.Uninstall.Data;
using Alvario.Common.Uninstall.Helper;
using Alvario.Data.LeftoversData;
using Alvario.Infrastructure.Uninstall;
using Alvario.Infrastructure.Uninstall.Interfaces;
using Alvario.Modules.Uninstall.ApplicationLeftovers;
using Alvario.Modules.Uninstall.Explorer;
using Alvario.Modules.Uninstall.InstalledProgram;
using LiteDB;
using Microsoft.Win32;
using Xunit;

public class LeftoverSearchTests : IDisposable
{
    /// <summary>
    /// Folder of the shared trace database; WriteTraces fills it, the search reads it and Dispose
    /// may remove it.
    /// </summary>
    private static readonly string DbFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "4861");
    private static readonly string DbFile = Path.Combine(DbFolder, "Leftovers.db");
    private static readonly string AppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    private static readonly string LocalAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    /// <summary>
    /// 32 hex digits with no dashes, appended to every program, folder, key and variable name so
    /// parallel instances and real data never match these patterns.
    /// </summary>
    private readonly string g = Guid.NewGuid().ToString("N");
    private readonly string temp;
    /// <summary>
    /// Folders are inserted at the front and files appended at the end, so Dispose removes folders
    /// newest first and then any file not already gone with its folder.
    /// </summary>
    private readonly List<string> paths = new List<string>();
    /// <summary>
    /// Top two segments of each created HKCU path, without duplicates, e.g. "Software\TrB&lt;g&gt;"
    /// for both "Software\TrB&lt;g&gt;" and "Software\TrB&lt;g&gt;\Sub".
    /// </summary>
    private readonly List<string> keys = new List<string>();
    /// <summary>
    /// Ids LiteDB returned on insert, so Dispose deletes only this test's trace entries and leaves
    /// any others in the collection.
    /// </summary>
    private readonly List<BsonValue> entityIds = new List<BsonValue>();
    /// <summary>
    /// Set only when WriteTraces had to create DbFolder, so Dispose never removes a folder that
    /// existed before the test.
    /// </summary>
    private bool dbFolderCreated;

    public LeftoverSearchTests()
    {
        // Recorded by Folder, so Dispose removes this scratch folder and everything left in it.
        this.temp = this.Folder(Path.Combine(Path.GetTempPath(), "ls" + this.g));
        // Trace entries write paths as "%LS<g>%/...", and the search expands the variable to this
        // test's own temp folder.
        Environment.SetEnvironmentVariable("LS" + this.g, this.temp);
    }

    [Fact]
    public void PatternsListHoldsAnchoredDistinctNamesAndAllowedFolders()
    {
        // a and b share a short name, so only its first holder gets the short-name pattern; b's
        // install location is AppData itself.
        var a = this.Program($"LsA{this.g} 1.0 (x64)", "LsA" + this.g, install: this.Folder(this.temp, "instA"));
        var b = this.Program($"LsA{this.g} 1.0 (x86)", "LsA" + this.g, install: AppData);
        var c = this.Program($"LsC{this.g} 2", "LsC" + this.g);
        // Labelled as Windows updates, it contributes neither a pattern nor its install folder.
        var updates = this.Program("LsU" + this.g, "LsU" + this.g, install: this.temp);
        updates.Labels = UninstallLabels.WindowsUpdates;
        var selected = new List<InstalledProgramViewModel> { a, b, c, updates };
        // The other model has c's short name, so c is flagged and only its full name becomes a
        // pattern.
        SetFlags(selected, this.Model("Other", "LsC" + this.g));

        var rule = new LeftoversPatternsManager().GetPatternsList(selected.Cast<IInstalledProgramViewModel>().ToList());

        // Each pattern is the regex-escaped name between "\b" and a lookahead that rejects a
        // following word character or hyphen. Names come first and a shared short name only once,
        // so a, b and c yield four patterns.
        Assert.Equal(
            new[] { $@"\bLsA{this.g} 1\.0 \(x64\)(?!\w|-)", $@"\bLsA{this.g}(?!\w|-)", $@"\bLsA{this.g} 1\.0 \(x86\)(?!\w|-)", $@"\bLsC{this.g} 2(?!\w|-)" },
            rule.Patterns.Select(item => item.RuleItem));
        // Index 1 is the shared short name, held by a's model because a produced it first.
        Assert.Same(a.InstalledProgramModel, rule.Patterns[1].RuleHolder);
        // Only a's install folder remains: b's is the AppData root and the updates program's is
        // excluded.
        Assert.Equal(new[] { Path.Combine(this.temp, "instA") }, rule.SpecificFolders.Select(item => item.RuleItem));
    }

    [Fact]
    public async Task SearchFindsWhatTwoProgramsLeftAndNothingElse()
    {
        // A program without traces, so it is searched by pattern alone.
        var a = this.Program("LsA" + this.g, "LsA" + this.g, install: this.Folder(this.temp, "instA"));
        this.File(this.temp, "instA", "a.exe");
        // A lowercase folder name still matches, and the search walks into its subfolder and file.
        this.File(this.Folder(this.Folder(AppData, "lsa" + this.g), "sub"), "f.txt");
        this.File(LocalAppData, $"LsA{this.g}.log");
        // "LsA<g>Old" must not match: a word character follows the name, which the pattern's
        // lookahead rejects; the same holds for the "Old" key below.
        this.Folder(AppData, $"LsA{this.g}Old");
        // The value V is created so the expected list can show that a key found by pattern is
        // listed without its values.
        this.Key($@"Software\LsA{this.g}", "V");
        this.Key($@"Software\LsA{this.g}Old", null);

        // Its traced folder is its install folder too: found twice, kept once, as traced.
        var b = this.Program($"LsB{this.g} 2.0", "LsB" + this.g, "2.0", this.Folder(this.temp, "trB"));
        // x.dat is reported as contents of the traced folder, so IsFromTrace is false for it.
        this.File(this.temp, "trB", "x.dat");
        this.File(this.temp, "b.ini");
        // The subkey and the value V of a traced key are listed as untraced items under it, as the
        // expected list shows.
        this.Key($@"Software\TrB{this.g}\Sub", null);
        this.Key($@"Software\TrB{this.g}", "V");
        this.Key($@"Software\ValB{this.g}", "Path");
        // Forward slash after the variable, since the expected ids join path parts with "/".
        var env = $"%LS{this.g}%/";
        // AppName differs from b's short name only in case and the version matches exactly, so
        // this entry is chosen. gone.ini, the Gone key and the Gone value do not exist and are
        // dropped.
        this.WriteTraces(new ApplicationDataEntity
        {
            AppName = "lsb" + this.g, AppVersion = "2.0", AppPlatform = "x64",
            Folders = { env + "trB" }, Files = { env + "b.ini", env + "gone.ini" },
            RegistryKeys = { $@"HKEY_CURRENT_USER\Software\TrB{this.g}", $@"HKEY_CURRENT_USER\Software\Gone{this.g}" },
            RegistryValues = { $@"HKEY_CURRENT_USER\Software\ValB{this.g}\Path", $@"HKEY_CURRENT_USER\Software\ValB{this.g}\Gone" },
        });

        // A program named after a forbidden folder (CommonTemplates inside CommonApplicationData).
        var forbidden = Environment.GetFolderPath(Environment.SpecialFolder.CommonTemplates);
        // Created through Folder only if absent, so Dispose removes it only when the test made it.
        if (!Directory.Exists(forbidden))
        {
            this.Folder(forbidden);
        }

        // Named after the folder's last segment, so its pattern would hit that folder unless the
        // search excludes it.
        var templates = this.Program(Path.GetFileName(forbidden), Path.GetFileName(forbidden));

        // No other installed programs, so no flag is set on a, b or the templates program.
        var (fileSystem, registry) = await Search(new List<InstalledProgramViewModel> { a, b, templates }, new List<IInstalledProgramModel>(), CancellationToken.None);

        var hkcu = @"HKEY_CURRENT_USER\Software\";
        // Uppercased and sorted on both sides, so the comparison ignores case and order. Mine
        // keeps only a's and b's items, so the templates program's hits are not compared here.
        Assert.Equal(
            new[]
            {
                $"{a.Name}|{this.temp}/instA|False", $"{a.Name}|{this.temp}/instA/a.exe|False",
                $"{a.Name}|{AppData}/lsa{this.g}|False", $"{a.Name}|{AppData}/lsa{this.g}/sub|False",
                $"{a.Name}|{AppData}/lsa{this.g}/sub/f.txt|False", $"{a.Name}|{LocalAppData}/LsA{this.g}.log|False",
                $"{a.Name}|{hkcu}LsA{this.g}|False",
                $"{b.Name}|{this.temp}/trB|True", $"{b.Name}|{this.temp}/b.ini|True", $"{b.Name}|{this.temp}/trB/x.dat|False",
                $"{b.Name}|{hkcu}TrB{this.g}|True", $"{b.Name}|{hkcu}ValB{this.g}\\Path|True",
                $"{b.Name}|{hkcu}TrB{this.g}\\V|False", $"{b.Name}|{hkcu}TrB{this.g}\\Sub|False",
            }.Select(item => item.ToUpperInvariant()).OrderBy(item => item),
            this.Mine(fileSystem.Leftovers.Concat(registry.Leftovers), a, b));
        // Whatever else the templates program matched, the forbidden folder itself must not be
        // reported.
        Assert.DoesNotContain(fileSystem.Leftovers, item => item.Path == forbidden);
        Assert.Equal(TaskResult.Completed, fileSystem.TaskResult);
        Assert.Equal(TaskResult.Completed, registry.TaskResult);
        // Both results and b's model record that trace data was used. a had no matching entry, so
        // its model stays false.
        Assert.True(fileSystem.IsUsingTraces && registry.IsUsingTraces && b.InstalledProgramModel.IsUsingTraces);
        Assert.False(a.InstalledProgramModel.IsUsingTraces);
    }

    [Theory]
    [InlineData("2.0", false, "e2")] // the exact version, though of another platform
    [InlineData("2.5", true, "e3")] // 2.1 and 2.9 are nearest; of these, the same platform
    [InlineData("2", false, "e1")] // no version to measure from: all entries; of these, the first of the same platform
    public async Task TracesComeFromTheBestEntryAndBringFolderContentsOnlyWithoutSamePublisher(string version, bool samePublisher, string expected)
    {
        // Its version drives the choice among the four trace entries; the fourth argument is left
        // empty, so no install folder is involved.
        var t = this.Program("LsT" + this.g, "LsT" + this.g, version);
        ((InstalledProgramModel)t.InstalledProgramModel).Publisher = "PubT" + this.g;
        // Each tuple is folder, version and platform; every entry traces only its own folder, so
        // the reported folder shows which entry won.
        var entries = new[] { ("e1", "1.0", "x64"), ("e2", "2.0", "x86"), ("e3", "2.9", "x64"), ("e4", "2.1", "x86") };
        foreach (var (folder, _, _) in entries)
        {
            this.File(this.Folder(this.temp, folder), "c.txt");
        }

        // The uppercased AppName still matches the short name "LsT<g>", so all four entries are
        // candidates.
        this.WriteTraces(entries.Select(entry => new ApplicationDataEntity
        {
            AppName = "LST" + this.g, AppVersion = entry.Item2, AppPlatform = entry.Item3, Folders = { $"%LS{this.g}%/{entry.Item1}" },
        }).ToArray());
        var other = this.Model("Other" + this.g, "Other" + this.g);
        // With the same publisher, t is flagged, and the traced folder is reported without its
        // contents.
        other.Publisher = samePublisher ? t.InstalledProgramModel.Publisher : "Other";

        var (fileSystem, _) = await Search(new List<InstalledProgramViewModel> { t }, new List<IInstalledProgramModel> { other }, CancellationToken.None);

        // The chosen entry's folder is always reported, marked as traced.
        var expectedItems = new List<string> { $"{t.Name}|{this.temp}/{expected}|True" };
        if (!samePublisher)
        {
            // Without a shared publisher, the folder's file is added as ordinary, untraced
            // contents.
            expectedItems.Add($"{t.Name}|{this.temp}/{expected}/c.txt|False");
        }

        Assert.Equal(expectedItems.Select(item => item.ToUpperInvariant()).OrderBy(item => item), this.Mine(fileSystem.Leftovers, t));
        Assert.True(fileSystem.IsUsingTraces);
    }

    [Theory]
    [InlineData(false, true, TaskResult.Interrupted)]
    [InlineData(true, true, TaskResult.Interrupted)]
    [InlineData(false, false, TaskResult.Error)]
    [InlineData(true, false, TaskResult.Error)]
    public async Task CancelledSearchIsInterruptedAndFailedSearchIsError(bool inRegistry, bool cancel, TaskResult expected)
    {
        var model = this.Model("LsE" + this.g, "LsE" + this.g);
        this.Folder(AppData, "LsE" + this.g);
        this.Key($@"Software\LsE{this.g}", null);
        // In the cancel cases the pattern is valid, so only the cancelled token can stop the
        // search.
        var pattern = cancel ? $@"\bLsE{this.g}" : "("; // "(" is no regex: the search throws
        // One pattern held by the model and no allowed folders, passed straight to the collector
        // without the patterns manager.
        var rule = new LeftoverSearchRule(new List<LeftoverSearchRuleItem> { new LeftoverSearchRuleItem(pattern, model) }, new List<LeftoverSearchRuleItem>());
        var collector = new LeftoversCollector(rule, new List<IInstalledProgramModel> { model });
        var cancellation = new CancellationTokenSource();
        if (cancel)
        {
            // Cancelled before the search starts, so the search must notice at once and report
            // Interrupted.
            cancellation.Cancel();
        }

        // Each case runs only one of the two searches, so both must map cancellation and failure
        // the same way.
        var result = await (inRegistry ? collector.GetRegistryLeftovers(cancellation.Token) : collector.GetFileSystemLeftovers(cancellation.Token));

        Assert.Equal(expected, result.TaskResult);
    }

    [Fact]
    public void MissingDatabaseGivesNoDataAndIsNotCreated()
    {
        // Points at the temp folder, where no Leftovers.db exists.
        using (var unitOfWork = new UnitOfWorkLeftovers(this.temp, true))
        {
            Assert.Empty(unitOfWork.GetAllApplicationDataEntityByApp("LsT" + this.g));
        }

        // Reading must not leave a new database file behind.
        Assert.False(System.IO.File.Exists(Path.Combine(this.temp, "Leftovers.db")));
    }

    public void Dispose()
    {
        // The shared database is opened only if this test wrote entries to it.
        if (this.entityIds.Count > 0)
        {
            var empty = false;
            UseDatabase(collection =>
            {
                this.entityIds.ForEach(id => collection.Delete(id));
                // Counted inside the same open database, after this test's deletions.
                empty = collection.Count() == 0;
            });

            if (empty && this.dbFolderCreated)
            {
                // Removed only when this test created the folder and no entries from anyone else
                // remain.
                Directory.Delete(DbFolder, true);
            }
        }

        // false: a key already gone raises no exception.
        this.keys.ForEach(key => Registry.CurrentUser.DeleteSubKeyTree(key, false));
        foreach (var path in this.paths)
        {
            // The existence checks skip files and subfolders already removed with a parent folder
            // deleted earlier.
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
            else if (System.IO.File.Exists(path))
            {
                System.IO.File.Delete(path);
            }
        }

        Environment.SetEnvironmentVariable("LS" + this.g, null);
    }

    // As MultipleUninstallerViewModel.StartSearchLeftovers joins them.
    private static async Task<(LeftoversCollectorResult, LeftoversCollectorResult)> Search(List<InstalledProgramViewModel> selected, List<IInstalledProgramModel> others, CancellationToken token)
    {
        // Flags are computed against the other installed programs before patterns are built, since
        // GetPatternsList reads them.
        SetFlags(selected, others.ToArray());
        var rule = new LeftoversPatternsManager().GetPatternsList(selected.Cast<IInstalledProgramViewModel>().ToList());
        var collector = new LeftoversCollector(rule, selected.Select(app => app.InstalledProgramModel).ToList());
        // Both searches start before either is awaited, so they run together on one collector.
        var fileSystem = collector.GetFileSystemLeftovers(token);
        var registry = collector.GetRegistryLeftovers(token);
        return (await fileSystem, await registry);
    }

    private static void SetFlags(List<InstalledProgramViewModel> selected, params IInstalledProgramModel[] others)
    {
        // A new checker compares each selected program against the same list of others.
        var verification = new UnnistallVerification();
        foreach (var app in selected)
        {
            app.InstalledProgramModel.IsSamePublisherExistInInstalledPrograms = verification.IsSamePublisherExist(app.InstalledProgramModel, others.ToList());
            app.InstalledProgramModel.IsSameShortNameExistInInstalledPrograms = verification.IsSameShortNameExist(app.InstalledProgramModel, others.ToList());
        }
    }

    private IEnumerable<string> Mine(IEnumerable<Alvario.Infrastructure.Uninstall.Leftovers.ILeftoverItemModel> items, params InstalledProgramViewModel[] programs)
    {
        // Keeps only items held by the given programs and formats each as "holder|id|fromTrace" in
        // upper case. Other matches on the machine are ignored.
        var found = items.Where(item => programs.Any(program => program.InstalledProgramModel == item.LeftoverHolder))
            .Select(item => $"{item.LeftoverHolder.Name}|{item.Id}|{item.IsFromTrace}".ToUpperInvariant()).ToList();
        // Each leftover must be reported once, even when it was found both by pattern and by
        // trace.
        Assert.Equal(found.Count, found.Distinct().Count());
        return found.OrderBy(item => item);
    }

    private InstalledProgramModel Model(string name, string shortName, string version = null, string install = null)
    {
        // Id equals the name; every model is a Win32 program for x64.
        return new InstalledProgramModel { Id = name, Name = name, ShortName = shortName, Version = version, InstallLocation = install, TargetPlatform = "x64", Types = UninstallTypes.Win32 };
    }

    private InstalledProgramViewModel Program(string name, string shortName, string version = null, string install = null)
    {
        return new InstalledProgramViewModel(this.Model(name, shortName, version, install)) { IsRemoved = true };
    }

    private string Folder(params string[] parts)
    {
        // Only a folder that did not exist is recorded, so system folders such as AppData are
        // never deleted.
        var path = Path.Combine(parts);
        if (!Directory.Exists(path))
        {
            this.paths.Insert(0, path);
        }

        Directory.CreateDirectory(path);
        return path;
    }

    private void File(params string[] parts)
    {
        var path = Path.Combine(parts);
        // Writes one character, overwriting any file already there, and always records the path.
        System.IO.File.WriteAllText(path, "x");
        this.paths.Add(path);
    }

    private void Key(string path, string valueName)
    {
        // CreateSubKey also opens an existing key. A null valueName leaves the key without values.
        using (var key = Registry.CurrentUser.CreateSubKey(path))
        {
            if (valueName != null)
            {
                key.SetValue(valueName, "x");
            }
        }

        // Keeps the first two segments, e.g. "Software\LsA<g>" from "Software\LsA<g>\Sub", so
        // Dispose deletes each tree once.
        var top = string.Join(@"\", path.Split('\\').Take(2));
        if (!this.keys.Contains(top))
        {
            this.keys.Add(top);
        }
    }

    private void WriteTraces(params ApplicationDataEntity[] entities)
    {
        if (!Directory.Exists(DbFolder))
        {
            this.dbFolderCreated = true;
            Directory.CreateDirectory(DbFolder);
        }

        // The ids returned by Insert are kept for Dispose.
        UseDatabase(collection => this.entityIds.AddRange(entities.Select(entity => collection.Insert(entity))));
    }

    /// <summary>
    /// Through one stream: under Mono, LiteDB fails to move its -log file into the database file.
    /// </summary>
    private static void UseDatabase(Action<ILiteCollection<ApplicationDataEntity>> action)
    {
        // OpenOrCreate creates the database file if missing. Closing both usings writes the
        // changes before the search reads the file.
        using (var stream = new FileStream(DbFile, FileMode.OpenOrCreate))
        using (var db = new LiteDatabase(stream))
        {
            action(db.GetCollection<ApplicationDataEntity>("ApplicationsData"));
        }
    }
}
