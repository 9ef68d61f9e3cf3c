namespace Alvario.Common.DispatherUtilities;

using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Threading;

/// <summary>
/// Runs actions on the UI dispatcher that the host hands in once. With no dispatcher, or when the
/// caller is already on its thread, an action runs at once.
/// </summary>
public static class DispatcherHelper
{
    public static Dispatcher? UIDispatcher { get; private set; }

    public static void Initialize(Dispatcher dispatcher)
    {
        UIDispatcher = dispatcher;
    }

    public static void BeginInvoke(DispatcherPriority priority, Action action, bool checkAccess)
    {
        var dispatcher = UIDispatcher;
        if (dispatcher is null || (checkAccess && dispatcher.CheckAccess()))
        {
            action();
            return;
        }

        dispatcher.BeginInvoke(priority, action);
    }

    /// <summary>
    /// Returns once the action has run on the dispatcher, and throws what it threw.
    /// </summary>
    public static void Invoke(DispatcherPriority priority, Action action, bool checkAccess)
    {
        var dispatcher = UIDispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
            return;
        }

        Exception? exception = null;
        using (var done = new ManualResetEventSlim())
        {
            dispatcher.BeginInvoke(priority, new Action(() =>
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    exception = e;
                }
                finally
                {
                    done.Set();
                }
            }));
            done.Wait();
        }

        if (exception != null)
        {
            ExceptionDispatchInfo.Capture(exception).Throw();
        }
    }
}
