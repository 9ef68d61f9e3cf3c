// Stand-in for WMI's process events (System.Management) under Mono, where the real one throws NotImplementedException.
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace System.Management
{
    /// <summary>A WQL event query; the condition is not evaluated: every process counts, as with "TargetInstance ISA 'Win32_Process'".</summary>
    public class WqlEventQuery
    {
        public WqlEventQuery(string eventClassName, TimeSpan withinInterval, string condition)
        {
            this.EventClassName = eventClassName;
            this.WithinInterval = withinInterval;
        }

        /// <summary>"__InstanceCreationEvent" or "__InstanceDeletionEvent".</summary>
        internal string EventClassName { get; }

        internal TimeSpan WithinInterval { get; }
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class EventArrivedEventArgs : EventArgs
    {
        internal EventArrivedEventArgs(ManagementBaseObject newEvent)
        {
            this.NewEvent = newEvent;
        }

        public ManagementBaseObject NewEvent { get; }
    }

    /// <summary>
    /// Polls the running processes every WithinInterval on a background thread and raises EventArrived once for
    /// each process that appeared (__InstanceCreationEvent) or ended (__InstanceDeletionEvent) since the previous
    /// poll, as WMI's polling does: a process that starts and ends between two polls is not seen. Start takes the
    /// baseline.
    /// </summary>
    public class ManagementEventWatcher : IDisposable
    {
        private readonly WqlEventQuery query;
        private Thread? thread;
        private ManualResetEvent? stopSignal;

        public ManagementEventWatcher(WqlEventQuery query)
        {
            this.query = query;
        }

        public event EventArrivedEventHandler? EventArrived;

        public void Start()
        {
            var baseline = ProcessSnapshot.Take();
            var signal = this.stopSignal = new ManualResetEvent(false);
            this.thread = new Thread(() => this.Poll(baseline, signal)) { IsBackground = true };
            this.thread.Start();
        }

        /// <summary>Stops polling, waiting a short while for a handler that is still running.</summary>
        public void Stop()
        {
            if (this.thread == null)
            {
                return;
            }

            this.stopSignal!.Set();
            this.thread.Join(TimeSpan.FromSeconds(2));
            this.thread = null;
        }

        public void Dispose()
        {
            this.Stop();
        }

        private void Poll(Dictionary<int, ProcessInfo> previous, ManualResetEvent stopSignal)
        {
            var creation = this.query.EventClassName == "__InstanceCreationEvent";
            using (stopSignal)
            {
                while (!stopSignal.WaitOne(this.query.WithinInterval))
                {
                    var current = ProcessSnapshot.Take();
                    // Oldest first, so that a parent's creation is raised before its children's. A pid that now
                    // names another process (another start time) counts as ended and new.
                    var changed = (creation
                            ? current.Values.Where(p => !previous.TryGetValue(p.Id, out var old) || old.StartTime != p.StartTime)
                            : previous.Values.Where(p => !current.TryGetValue(p.Id, out var now) || now.StartTime != p.StartTime))
                        .OrderBy(p => p.StartTime).ThenBy(p => p.Id).ToList();
                    previous = current;

                    foreach (var process in changed.TakeWhile(p => !stopSignal.WaitOne(0)))
                    {
                        this.Raise(process);
                    }
                }
            }
        }

        private void Raise(ProcessInfo process)
        {
            var newEvent = new ManagementBaseObject(new Dictionary<string, object>
            {
                ["ProcessID"] = (uint)process.Id,
                ["ProcessName"] = process.Name,
                ["ParentProcessID"] = (uint)process.ParentId,
            });
            try
            {
                this.EventArrived?.Invoke(this, new EventArrivedEventArgs(newEvent));
            }
            catch
            {
                // As with WMI, a handler's exception does not end the delivery of events.
            }
        }
    }
}
