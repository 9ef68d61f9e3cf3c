/*
 * Removes and checks packaged apps through PowerShell, opening a fresh runspace for each call and
 * disposing it afterwards. Uninstallation runs Remove-AppxPackage with the model's NameRaw as the
 * package; verification passes the same NameRaw to Get-AppxPackage.
 */
using System;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Linq;
using Alvario.Infrastructure.Uninstall.Interfaces;

namespace Alvario.Modules.Uninstall.ApplicationUninstaller
{
    internal class UninstallerWinStore : ProgramUninstaller
    {
        public UninstallerWinStore(Action<string> onWaitedProcessChanged) : base(onWaitedProcessChanged)
        {
        }

        protected override void ProcessProgramUninstallation(IInstalledProgramModel installedProgramModel)
        {
            try
            {
                // Raises an empty name before removal. Any failure, including a runspace that
                // fails to open, is swallowed, and verification then decides the outcome.
                this.RaiseWaitedProcessChanged(string.Empty);
                using (Runspace runspace = RunspaceFactory.CreateRunspace())
                {
                    runspace.Open();
                    using (PowerShell ps = PowerShell.Create())
                    {
                        ps.Runspace = runspace;
                        ps.AddCommand("Remove-AppxPackage").AddParameter("Package", installedProgramModel.NameRaw);
                        ps.Invoke();
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns false only when the query completes with no match; any result, or any exception,
        /// gives true.
        /// </summary>
        protected override bool VerifyIfProgramIsInstalled(IInstalledProgramModel installedProgramModel)
        {
            try
            {
                using (Runspace runspace = RunspaceFactory.CreateRunspace())
                {
                    runspace.Open();
                    using (PowerShell ps = PowerShell.Create())
                    {
                        ps.Runspace = runspace;
                        ps.AddCommand("Get-AppxPackage").AddArgument(installedProgramModel.NameRaw);
                        if (ps.Invoke().ToList().Count == 0)
                        {
                            return false;
                        }
                    }
                }
            }
            catch
            {
            }

            return true;
        }
    }
}
