/*
 * Outcome of a task; nonzero values are distinct powers of two.
 */
namespace Alvario.Modules.Uninstall.Explorer
{
    public enum TaskResult
    {
        None = 0,
        Completed = 1,
        Interrupted = 2,
        Error = 4,
    }
}
