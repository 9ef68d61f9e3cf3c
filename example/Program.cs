// The host's part: a UI thread running a dispatcher, a Unity container with the module loaded,
// and one scan of the installed programs, printed when every program is shown.
using System;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using Alvario.Common.DispatherUtilities;
using Alvario.Modules.Uninstall;
using Alvario.Modules.Uninstall.AvailablePrograms;
using Unity;

namespace Alvario.Example
{
    public static class Program
    {
        public static int Main()
        {
            // The dispatcher is created on the UI thread itself, so this event makes Main wait
            // until DispatcherHelper holds it before any module code runs.
            var dispatcherReady = new ManualResetEventSlim();
            // A background thread, so the process can end when Main returns while Dispatcher.Run
            // is still looping.
            var uiThread = new Thread(() =>
            {
                DispatcherHelper.Initialize(Dispatcher.CurrentDispatcher);
                dispatcherReady.Set();
                Dispatcher.Run();
            }) { IsBackground = true };
            uiThread.Start();
            dispatcherReady.Wait();

            var container = new UnityContainer();
            // The module registers its types first; the view model is then resolved from those
            // registrations.
            new UninstallModule().Register(container);
            var availablePrograms = container.Resolve<IAvailableProgramsViewModel>();

            var scanCompleted = new ManualResetEventSlim();
            // Only a completion with ShowAllItems set ends the wait; the handler is attached
            // before Refresh so a fast completion is not missed.
            availablePrograms.ScanCompleted += (sender, e) =>
            {
                if (e.ShowAllItems) scanCompleted.Set();
            };
            availablePrograms.Refresh();

            // Gives up after two minutes and exits with code 1 instead of blocking forever.
            if (!scanCompleted.Wait(TimeSpan.FromMinutes(2)))
            {
                Console.Error.WriteLine("The scan did not complete.");
                return 1;
            }

            // View is read on the UI thread; Invoke blocks until the listing is printed and
            // rethrows what it threw.
            DispatcherHelper.Invoke(DispatcherPriority.Normal, () =>
            {
                foreach (var program in availablePrograms.View.OrderBy(item => item.Name))
                {
                    Console.WriteLine($"{program.Name}\t{program.InstalledProgramModel.Version}\t{program.Types}");
                }

                Console.WriteLine($"{availablePrograms.View.Count} programs");
            }, true);
            return 0;
        }
    }
}
