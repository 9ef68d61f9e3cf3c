/*
 * Lists blacklisted folder path fragments; the array holds only \LocalLow\.
 */
namespace Alvario.Modules.Uninstall.ApplicationLeftovers
{
    public static class LeftoversConstants
    {
        public static readonly string[] BlackListFolders = new string[] { @"\LocalLow\" };
    }
}
