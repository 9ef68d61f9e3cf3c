/*
 * States of a leftover object; each nonzero value is a distinct power of two.
 */
namespace Alvario.Modules.Uninstall.Explorer
{
    public enum LeftoverObjectState
    {
        None = 0,
        Start = 1,
        Add = 2,
        Clean = 4,
        Cancel = 8,
        Complicated = 16,
        Interrupted = 32,
        Error = 64,
    }
}
