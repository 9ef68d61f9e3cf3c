/*
 * Runs each scan on a worker task. Under the lock it reloads the stored list from the XML file and
 * takes a copy, then reads the registry entries and Store packages. It raises the removed
 * programs, the still-present stored ones and the new ones, in that order. It then replaces the
 * stored list, rewrites the file and raises ScanCompleted.
 * RemoveUninstallObjectRangeFromListAndFile trims the same list and file between scans, and two
 * programs count as the same when both Id and Name are equal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Alvario.Common.Uninstall.Parser;
using Alvario.Infrastructure.Uninstall;
using Alvario.Infrastructure.Uninstall.EventArgs;
using Alvario.Infrastructure.Uninstall.Interfaces;
using Alvario.Modules.Logging.Loggers;
using Alvario.Modules.Uninstall.InstalledProgram;
using Microsoft.Win32;

namespace Alvario.Modules.Uninstall.Explorer
{
    /// <summary>
    /// Lists the installed programs: Win32 programs from the uninstall keys of the registry and
    /// Store apps from the package manager. The last scan is kept as a list and in an XML file, so
    /// the next scan can show it at once and then report what was removed and what is new.
    /// </summary>
    public class InstalledProgramsExplorer : IInstalledProgramsExplorer
    {
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        /// <summary>
        /// The 32-bit view of the machine's uninstall entries on 64-bit Windows. Its entries are
        /// always labelled x86.
        /// </summary>
        private const string UninstallKeyWow6432 = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

        private static readonly XmlSerializer ListSerializer = new XmlSerializer(typeof(List<InstalledProgramModel>));
        /// <summary>
        /// Matched against ReleaseType with case, so Security Update gets the WindowsUpdates label
        /// and security update gets none.
        /// </summary>
        private static readonly string[] UpdateReleaseTypes = { "Update", "Security Update", "Hotfix" };

        private readonly object synchronizeObject = new object();
        private List<InstalledProgramModel> installedPrograms;

        public event EventHandler<InstalledProgramsExplorerEventArgs> ScanningInstalledProgramsExplorerEvent;

        public static string ListFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "InstalledPrograms.xml");

        /// <summary>
        /// The returned task never faults. Every failure inside is logged and ends the scan, so
        /// callers learn that a scan finished only through the ScanCompleted event.
        /// </summary>
        public Task GetInstalledPrograms(int sesionId)
        {
            return Task.Factory.StartNew(() =>
            {
                try
                {
                    List<InstalledProgramModel> lastScan;
                    lock (this.synchronizeObject)
                    {
                        this.installedPrograms = ReadListFile();
                        // A copy, so the comparison below works on a fixed list even if a removal
                        // call changes the stored one under the lock.
                        lastScan = this.installedPrograms.ToList();
                    }

                    // Duplicates by Id and Name keep the first entry. Win32 entries come before
                    // Store ones, in machine, WOW6432Node, user key order. For example, one subkey
                    // and DisplayName found in both the machine and the user keys yield the
                    // machine entry.
                    var scan = ScanWin32Programs().Concat(ScanWinStorePrograms())
                        .GroupBy(program => new { program.Id, program.Name })
                        .Select(group => group.First())
                        .ToList();

                    // The programs of the last scan that are gone go first, and the rest of it after: the
                    // view model shows a list on its own threads, and would show a program again that
                    // it was told to remove before it was shown.
                    var removed = lastScan.Where(program => !scan.Any(item => IsSameProgram(item, program))).ToList();
                    if (removed.Count > 0)
                        this.Raise(ExplorerState.RemoveUninstallObjectRangeCompleted, sesionId, removed);

                    // Removal is by reference, which works because removed was taken from lastScan
                    // itself. The stored programs that remain are reported with their stored data,
                    // not with the fresh scan's values.
                    lastScan.RemoveAll(removed.Contains);
                    if (lastScan.Count > 0)
                        this.Raise(ExplorerState.GetInstalledProgramRangeCompleted, sesionId, lastScan);

                    // Compared with the trimmed last scan. With no list file, everything lands
                    // here: a first scan of 120 programs raises one event of 120.
                    var added = scan.Where(program => !lastScan.Any(item => IsSameProgram(item, program))).ToList();
                    if (added.Count > 0)
                        this.Raise(ExplorerState.GetInstalledProgramRangeCompleted, sesionId, added);

                    lock (this.synchronizeObject)
                    {
                        this.installedPrograms = scan;
                        this.WriteListFile();
                    }

                    this.Raise(ExplorerState.ScanCompleted, sesionId, scan);
                }
                catch (Exception exception)
                {
                    // A failure anywhere, a throwing event handler included, is logged and stops
                    // the scan. Events already raised stand, and the stored list and file may
                    // still hold the last scan.
                    LoggersUm.Current.LogError("Cannot list the installed programs.", exception);
                }
            });
        }

        /// <summary>
        /// Reads the file if no scan has loaded the list yet. It then drops each stored program
        /// that matches one passed in by Id and Name, and rewrites the file. No event is raised,
        /// and a failed write reaches the caller.
        /// </summary>
        public void RemoveUninstallObjectRangeFromListAndFile(int sesionId, List<IInstalledProgramModel> programs)
        {
            lock (this.synchronizeObject)
            {
                this.installedPrograms ??= ReadListFile();
                this.installedPrograms.RemoveAll(item => programs.Any(program => IsSameProgram(item, program)));
                this.WriteListFile();
            }
        }

        private static bool IsSameProgram(IInstalledProgramModel first, IInstalledProgramModel second)
        {
            return first.Id == second.Id && first.Name == second.Name;
        }

        /// <summary>
        /// A missing file gives an empty list. An unreadable file is logged and also gives an empty
        /// list, so the next scan reports every program as new.
        /// </summary>
        private static List<InstalledProgramModel> ReadListFile()
        {
            if (!File.Exists(ListFile)) return new List<InstalledProgramModel>();

            try
            {
                using var stream = File.OpenRead(ListFile);
                return (List<InstalledProgramModel>)ListSerializer.Deserialize(stream);
            }
            catch (Exception exception)
            {
                LoggersUm.Current.LogError("Cannot read the list of installed programs.", exception);
                return new List<InstalledProgramModel>();
            }
        }

        private static IEnumerable<InstalledProgramModel> ScanWin32Programs()
        {
            var platform = Environment.Is64BitOperatingSystem ? "x64" : "x86";
            // The concatenation order decides which duplicate the scan keeps. ToList reads every
            // key before anything is returned.
            return ScanUninstallKey(Registry.LocalMachine, UninstallKey, platform)
                .Concat(ScanUninstallKey(Registry.LocalMachine, UninstallKeyWow6432, "x86"))
                .Concat(ScanUninstallKey(Registry.CurrentUser, UninstallKey, platform))
                .ToList();
        }

        private static IEnumerable<InstalledProgramModel> ScanUninstallKey(RegistryKey hive, string keyPath, string targetPlatform)
        {
            using var uninstallKey = hive.OpenSubKey(keyPath);
            if (uninstallKey == null) yield break;

            foreach (var subKeyName in uninstallKey.GetSubKeyNames())
            {
                // A subkey removed between listing and opening gives a null key. Its entry is
                // skipped because the name test comes first.
                using var programKey = uninstallKey.OpenSubKey(subKeyName);
                var name = programKey?.GetValue("DisplayName") as string;
                // Entries without a display name, or marked as system components, are not listed.
                // A SystemComponent DWORD of 1 reads as 1 through Convert.ToString.
                if (string.IsNullOrWhiteSpace(name) || Convert.ToString(programKey.GetValue("SystemComponent")) == "1") continue;

                SplitUninstallString(programKey.GetValue("UninstallString") as string, out var uninstallFile, out var arguments);
                var shortName = ProgramNameParser.ClearProgramName(name);

                // EstimatedSize is in kilobytes and becomes bytes: 2048 gives 2097152, and a
                // missing value gives 0. Id is the subkey name, and RegistryPath joins hive, key
                // and subkey.
                yield return new InstalledProgramModel
                {
                    Id = subKeyName,
                    Name = name,
                    NameRaw = name,
                    ShortName = string.IsNullOrEmpty(shortName) ? name : shortName,
                    Version = programKey.GetValue("DisplayVersion") as string,
                    Publisher = programKey.GetValue("Publisher") as string,
                    InstallLocation = programKey.GetValue("InstallLocation") as string,
                    UninstallFileString = uninstallFile,
                    Arguments = arguments,
                    RegistryPath = $@"{hive.Name}\{keyPath}\{subKeyName}",
                    WindowsInstaller = Convert.ToString(programKey.GetValue("WindowsInstaller")),
                    DisplayIcon = programKey.GetValue("DisplayIcon") as string,
                    TargetPlatform = targetPlatform,
                    Size = Convert.ToInt64(programKey.GetValue("EstimatedSize") ?? 0) * 1024,
                    Types = UninstallTypes.Win32,
                    Labels = UpdateReleaseTypes.Contains(programKey.GetValue("ReleaseType") as string)
                        ? UninstallLabels.WindowsUpdates
                        : UninstallLabels.None
                };
            }
        }

        /// <summary>
        /// The file is the quoted part, or the text up to ".exe"; what follows are the arguments.
        /// A bare file name is taken from the system folder.
        /// </summary>
        private static void SplitUninstallString(string uninstallString, out string uninstallFile, out string arguments)
        {
            uninstallFile = uninstallString?.Trim() ?? string.Empty;
            arguments = string.Empty;

            int end;
            if (uninstallFile.StartsWith("\"") && (end = uninstallFile.IndexOf('"', 1)) > 0)
            {
                arguments = uninstallFile.Substring(end + 1).Trim();
                uninstallFile = uninstallFile.Substring(1, end - 1);
            }
            else if ((end = uninstallFile.IndexOf(".exe", StringComparison.OrdinalIgnoreCase)) > 0)
            {
                arguments = uninstallFile.Substring(end + 4).Trim();
                uninstallFile = uninstallFile.Substring(0, end + 4);
            }

            // For example, MsiExec.exe /X gives the system folder's MsiExec.exe. A name containing
            // any slash is left as it is.
            if (uninstallFile.Length > 0 && uninstallFile.IndexOfAny(new[] { '\\', '/' }) < 0)
            {
                uninstallFile = Path.Combine(Environment.SystemDirectory, uninstallFile);
            }
        }

        /// <summary>
        /// Lists packages by running Get-AppxPackage in its own PowerShell runspace. On any failure
        /// it logs and returns the packages read before it, possibly none.
        /// </summary>
        private static List<InstalledProgramModel> ScanWinStorePrograms()
        {
            var programs = new List<InstalledProgramModel>();
            try
            {
                using var runspace = RunspaceFactory.CreateRunspace();
                runspace.Open();
                using var ps = PowerShell.Create();
                ps.Runspace = runspace;
                foreach (var package in ps.AddCommand("Get-AppxPackage").Invoke())
                {
                    var name = Convert.ToString(package.Properties["Name"].Value);
                    var fullName = Convert.ToString(package.Properties["PackageFullName"].Value);
                    programs.Add(new InstalledProgramModel
                    {
                        Id = fullName,
                        NameRaw = fullName,
                        Name = name,
                        ShortName = name,
                        Version = Convert.ToString(package.Properties["Version"].Value),
                        Publisher = Convert.ToString(package.Properties["Publisher"].Value),
                        InstallLocation = Convert.ToString(package.Properties["InstallLocation"].Value),
                        TargetPlatform = Convert.ToString(package.Properties["Architecture"].Value).ToLowerInvariant(),
                        Types = UninstallTypes.WinStore
                    });
                }
            }
            catch (Exception exception)
            {
                LoggersUm.Current.LogError("Cannot list the Store apps.", exception);
            }

            return programs;
        }

        private void Raise(ExplorerState explorerState, int sesionId, List<InstalledProgramModel> programs)
        {
            // Handlers run synchronously on the scan task's thread. Each event gets a new list
            // typed as IInstalledProgramModel, not the explorer's own list.
            this.ScanningInstalledProgramsExplorerEvent?.Invoke(this,
                new InstalledProgramsExplorerEventArgs(explorerState, sesionId, programs.Cast<IInstalledProgramModel>().ToList()));
        }

        private void WriteListFile()
        {
            // Callers hold the lock. The folder is created if needed, and an existing file is
            // overwritten from the start.
            Directory.CreateDirectory(Path.GetDirectoryName(ListFile));
            using var stream = File.Create(ListFile);
            ListSerializer.Serialize(stream, this.installedPrograms);
        }
    }
}
