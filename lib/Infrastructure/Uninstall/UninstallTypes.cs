namespace Alvario.Infrastructure.Uninstall;

/// <summary>
/// A program model is Win32 or WinStore (where it comes from); a program view model is None
/// (broken), WindowsInstaller or Generic (how it is uninstalled).
/// </summary>
public enum UninstallTypes
{
    None,
    Generic,
    WindowsInstaller,
    Win32,
    WinStore
}
