using System;
using Alvario.Infrastructure.Uninstall.Interfaces;

namespace Alvario.Modules.Uninstall.ApplicationUninstaller
{
    /// <summary>
    /// Success is judged by checking afterwards whether the program is still installed, not by how
    /// uninstallation went.
    /// </summary>
    public abstract class ProgramUninstaller
    {
        private readonly Action<string> onWaitedProcessChanged;

        public ProgramUninstaller(Action<string> onWaitedProcessChanged)
        {
            this.onWaitedProcessChanged = onWaitedProcessChanged;
        }

        public bool UninstallProgram(IInstalledProgramModel installedProgramModel)
        {
            ProcessProgramUninstallation(installedProgramModel);
            // True only if the program is no longer detected after the uninstall step.
            return !VerifyIfProgramIsInstalled(installedProgramModel);
        }

        protected abstract void ProcessProgramUninstallation(IInstalledProgramModel installedProgramModel);

        protected void RaiseWaitedProcessChanged(string processName)
        {
            // The callback may be null; then nothing is reported.
            onWaitedProcessChanged?.Invoke(processName);
        }

        protected abstract bool VerifyIfProgramIsInstalled(IInstalledProgramModel installedProgramModel);
    }
}
