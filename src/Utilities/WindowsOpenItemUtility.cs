/*
 * Shows a leftover's location in Windows. File and folder leftovers open in Explorer, and registry
 * leftovers open in the Registry Editor. Null nodes, nodes with an empty UninstallString and other
 * trash types are ignored.
 */
using System.Diagnostics;
using System.IO;

using Microsoft.Win32;

using Alvario.Infrastructure.Uninstall.Interfaces;
using Alvario.Modules.Uninstall.ProgramLeftovers;

namespace Alvario.Modules.Uninstall.Utilities
{
    internal class WindowsOpenItemUtility
    {
        public WindowsOpenItemUtility()
        {
        }

        public void OpenItemInWindows(ProgramLeftoversHierarchicalModel currentProgramLeftoversHierarchicalModel)
        {
            if(currentProgramLeftoversHierarchicalModel is null || string.IsNullOrEmpty(currentProgramLeftoversHierarchicalModel.UninstallString))
            {
                return;
            }

            var itemToOpen = currentProgramLeftoversHierarchicalModel.UninstallString;

            switch(currentProgramLeftoversHierarchicalModel.TrashType)
            {
                case TrashType.FilesAndFolders:
                case TrashType.Folder:
                {
                    this.OpenInWindowsExplorer(itemToOpen);
                    break;
                }
                case TrashType.RegistryKey:
                case TrashType.RegistryValue:
                {
                    this.OpenInRegistryEditor(itemToOpen);
                    break;
                }
            }
        }

        private void OpenInRegistryEditor(string itemToOpen)
        {
            try
            {
                // The Registry Editor opens at the key stored in its LastKey value, so the path is
                // written there before the editor is started.
                RegistryKey? regeditKey = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Applets\\Regedit");

                if(regeditKey is not null)
                {
                    regeditKey.SetValue("LastKey", itemToOpen);
                    regeditKey.Close();
                }

                try
                {
                    // Running Registry Editor instances are killed so that a fresh one starts and
                    // reads LastKey. Errors from killing are swallowed, so the start below still
                    // runs.
                    Process[] procs = Process.GetProcessesByName("regedit");

                    foreach(Process p in procs)
                    {
                        p.Kill();
                    }
                }
                catch
                {
                }

                // Any failure, from the registry write or the process start, is swallowed, and the
                // caller gets no report.
                Process.Start("regedit.exe");
            }
            catch
            {
            }
        }

        private void OpenInWindowsExplorer(string itemToOpen)
        {
            // A folder is opened itself. A file is shown in its folder with the file selected
            // through /select. A path that exists as neither opens nothing.
            if(Directory.Exists(itemToOpen))
            {
                Process.Start("explorer.exe", itemToOpen);
            }
            else if(File.Exists(itemToOpen))
            {
                Process.Start("explorer.exe", $"/select, {itemToOpen}");
            }
        }
    }
}
