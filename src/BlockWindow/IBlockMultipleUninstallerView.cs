namespace Alvario.Modules.Uninstall.BlockWindow
{
    /// <summary>
    /// The host's dialog for a program that was not uninstalled; a WPF window fits it as it is.
    /// </summary>
    public interface IBlockMultipleUninstallerView
    {
        object DataContext { get; set; }

        bool? ShowDialog();
    }
}
