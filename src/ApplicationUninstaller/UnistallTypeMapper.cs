using System;
using Alvario.Infrastructure.Uninstall;
using Alvario.Infrastructure.Uninstall.Interfaces;

namespace Alvario.Modules.Uninstall.ApplicationUninstaller
{
    public class UnistallTypeMapper
    {
        public event EventHandler<UnistallTypeMapperEventArgs> UnistallTypeMapperEvent;

        public bool Uninstall(IInstalledProgramModel installedProgramModel)
        {
            ProgramUninstaller programUninstaller;

            // Only Win32 goes to UninstallerWin32. Every other type is handled as a Store app.
            if (installedProgramModel.Types == UninstallTypes.Win32)
                programUninstaller = new UninstallerWin32(RaiseWaitedProcessChanged);
            else
                programUninstaller = new UninstallerWinStore(RaiseWaitedProcessChanged);

            // A new uninstaller is created for each call. Waited process names are relayed through
            // UnistallTypeMapperEvent.
            return programUninstaller.UninstallProgram(installedProgramModel);
        }

        private void RaiseWaitedProcessChanged(string waitedProcessName)
        {
            UnistallTypeMapperEvent?.Invoke(this, new UnistallTypeMapperEventArgs(waitedProcessName));
        }
    }
}
