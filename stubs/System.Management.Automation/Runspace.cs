// Stand-in for PowerShell and the Store's package manager under Mono: runspaces, which hold no state here.
namespace System.Management.Automation.Runspaces
{
    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace() => new Runspace();
    }

    public class Runspace : IDisposable
    {
        internal Runspace()
        {
        }

        public void Open()
        {
        }

        public void Dispose()
        {
        }
    }
}
