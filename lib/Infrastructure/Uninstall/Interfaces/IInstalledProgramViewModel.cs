/*
 * The view of one installed program: the model it wraps, display data, and settable labels,
 * uninstall state, selection and removal flags.
 */
namespace Alvario.Infrastructure.Uninstall.Interfaces;

public interface IInstalledProgramViewModel
{
    IInstalledProgramModel InstalledProgramModel { get; }

    string Name { get; }

    long Size { get; }

    System.Drawing.Icon Icon { get; }

    UninstallTypes Types { get; }

    UninstallLabels Labels { get; set; }

    ProgramUninstallerState State { get; set; }

    bool IsSelectedItem { get; set; }

    bool IsRemoved { get; set; }

    bool IsBroken { get; }

    bool IsWin32 { get; }

    bool IsWinStore { get; }

    bool CanSearchLeftovers { get; }
}
