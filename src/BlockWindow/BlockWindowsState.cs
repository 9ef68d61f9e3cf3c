namespace Alvario.Modules.Uninstall.BlockWindow
{
    /// <summary>
    /// What the user chose in the dialog shown when a program was not uninstalled.
    /// </summary>
    public enum BlockWindowsState
    {
        None,
        Continue,
        Closed
    }
}
