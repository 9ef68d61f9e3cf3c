using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Alvario.Infrastructure.Uninstall;
using Alvario.Modules.Uninstall.ApplicationUninstaller;
using Alvario.Modules.Uninstall.InstalledProgram;
using Xunit;

namespace Alvario.Modules.Uninstall.Tests;

/// <summary>
/// Uninstalling one program through UnistallTypeMapper. Mono keeps the registry in files and a process caches every
/// key it opens, so the uninstall entry is written here as Mono's files, the uninstaller (another process) removes or
/// edits them, and this process opens the key only when the uninstaller checks it afterwards.
/// </summary>
public class UninstallProgramTests : IDisposable
{
    private readonly string id = "uninstallprogramtests-" + Guid.NewGuid().ToString("N");
    private readonly string folder = Path.Combine(Path.GetTempPath(), "UninstallProgramTests-" + Guid.NewGuid().ToString("N"));
    private readonly List<string> waited = new List<string>();
    private readonly UnistallTypeMapper mapper = new UnistallTypeMapper();

    public UninstallProgramTests()
    {
        Directory.CreateDirectory(this.folder);
        this.mapper.UnistallTypeMapperEvent += (sender, e) =>
        {
            lock (this.waited)
            {
                this.waited.Add(e.WaitedProcessName);
            }
        };
    }

    private string EntryFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
        ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "uninstall", this.id);

    [Fact]
    public void Win32UninstallerAndItsChildAreWaitedForAndReported()
    {
        // The child outlives the uninstaller and the 3 s after it, and only then removes the entry.
        Assert.True(this.UninstallWin32("sh -c 'sleep 5; rm -rf \"$0\"' \"$1\" &", "1"));
        Assert.Contains("uninstall.sh", this.waited);
        Assert.Contains("sh", this.waited);
    }

    [Theory]
    // No uninstaller file: nothing runs and the entry, with its DisplayIcon, stays.
    [InlineData(null, "1", false)]
    // WindowsInstaller "0": the kept DisplayVersion and WindowsInstaller "0" mean still installed.
    [InlineData(":", "0", false)]
    // WindowsInstaller "0": without DisplayVersion the program is gone, though DisplayIcon stays.
    [InlineData("sed -i /DisplayVersion/d \"$1/values.xml\"", "0", true)]
    public void Win32ProgramIsGoneOnlyWhenItsEntrySaysSo(string? uninstaller, string windowsInstaller, bool expected)
    {
        Assert.Equal(expected, this.UninstallWin32(uninstaller, windowsInstaller));
        if (uninstaller == null)
        {
            Assert.Empty(this.waited);
        }
    }

    [Fact]
    public async Task ASecondUninstallDoesNotWaitForTheFirstOnesUninstaller()
    {
        var uninstaller = new UninstallerWin32(null);
        Assert.True(this.UninstallWin32("rm -rf \"$1\"", "1", uninstaller));
        File.Delete(Path.Combine(this.folder, "uninstall.sh"));

        // No uninstaller file this time, and an unrelated process starts while the tree is watched.
        var second = Task.Run(() => this.UninstallWin32(null, "1", uninstaller));
        Thread.Sleep(1000);
        Process.Start(new ProcessStartInfo("sleep", "1") { UseShellExecute = false })!.WaitForExit();

        Assert.Same(second, await Task.WhenAny(second, Task.Delay(TimeSpan.FromSeconds(30))));
    }

    [Fact]
    public void StorePackageIsRemovedThroughPowerShell()
    {
        var package = "UninstallProgramTests" + Guid.NewGuid().ToString("N") + "_1.0.0.0_x64__8wekyb3d8bbwe";
        Directory.CreateDirectory(Path.Combine(this.folder, package, "Assets"));
        var previous = Environment.GetEnvironmentVariable("WINDOWSAPPS");
        Environment.SetEnvironmentVariable("WINDOWSAPPS", this.folder);
        try
        {
            var model = new InstalledProgramModel { Id = package, NameRaw = package, Name = "UninstallProgramTests", Types = UninstallTypes.WinStore };
            Assert.True(this.mapper.Uninstall(model));
        }
        finally
        {
            Environment.SetEnvironmentVariable("WINDOWSAPPS", previous);
        }

        Assert.False(Directory.Exists(Path.Combine(this.folder, package)));
        Assert.Equal(new[] { string.Empty }, this.waited);
    }

    public void Dispose()
    {
        Directory.Delete(this.folder, true);
        if (Directory.Exists(this.EntryFolder))
        {
            Directory.Delete(this.EntryFolder, true);
        }
    }

    /// <summary>
    /// Writes the uninstall entry and an uninstaller script holding that body (none where it is null), which gets the
    /// entry's folder as its argument, and uninstalls the program through the mapper, or through the uninstaller given.
    /// </summary>
    private bool UninstallWin32(string? uninstaller, string windowsInstaller, ProgramUninstaller? programUninstaller = null)
    {
        var script = Path.Combine(this.folder, "uninstall.sh");
        if (uninstaller != null)
        {
            // It lives 1 s at least: the process watchers poll every 0.5 s, and an uninstaller that ends unseen
            // between two polls is waited for 10 minutes.
            File.WriteAllText(script, "#!/bin/sh\n" + uninstaller + "\nsleep 1\n");
            Process.Start(new ProcessStartInfo("chmod", "+x \"" + script + "\"") { UseShellExecute = false })!.WaitForExit();
        }

        Directory.CreateDirectory(this.EntryFolder);
        File.WriteAllText(Path.Combine(this.EntryFolder, "values.xml"),
            "<values>\n" +
            "<value name=\"DisplayName\" type=\"string\">UninstallProgramTests</value>\n" +
            "<value name=\"DisplayVersion\" type=\"string\">1.0</value>\n" +
            "<value name=\"WindowsInstaller\" type=\"string\">" + windowsInstaller + "</value>\n" +
            "<value name=\"DisplayIcon\" type=\"string\">" + script + ",0</value>\n" +
            "</values>\n");

        var model = new InstalledProgramModel
        {
            Id = this.id,
            Name = "UninstallProgramTests",
            NameRaw = "UninstallProgramTests",
            UninstallFileString = script,
            Arguments = "\"" + this.EntryFolder + "\"",
            RegistryPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Uninstall\" + this.id,
            WindowsInstaller = windowsInstaller,
            DisplayIcon = script + ",0",
            Types = UninstallTypes.Win32
        };
        return programUninstaller != null ? programUninstaller.UninstallProgram(model) : this.mapper.Uninstall(model);
    }
}
