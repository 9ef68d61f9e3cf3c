// Stand-in for WMI's process events (System.Management) under Mono, where the real one throws NotImplementedException.
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace System.Management
{
    /// <summary>A WQL event query; only the class name and the polling interval are used.</summary>
    public class WqlEventQuery
    {
        public WqlEventQuery(string eventClassName, TimeSpan withinInterval, string condition)
        {
            this.EventClassName = eventClassName;
            this.WithinInterval = withinInterval;
            this.Condition = condition;
        }

        /// <summary>"__InstanceCreationEvent" or "__InstanceDeletionEvent".</summary>
        public string EventClassName { get; }

        public TimeSpan WithinInterval { get; }

        /// <summary>Kept but not evaluated: every process counts, as with "TargetInstance ISA 'Win32_Process'".</summary>
        public string Condition { get; }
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
    /// Polls the running processes every WithinInterval on a background thread and raises EventArrived
    /// once for each process that appeared (__InstanceCreationEvent) or ended (__InstanceDeletionEvent)
    /// since the previous poll. The poll made by Start only records the baseline.
    /// </summary>
    public class ManagementEventWatcher : IDisposable
    {
        /// <summary>How long Stop waits for an event handler that is still running.</summary>
        private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(2);

        private readonly object sync = new object();
        private Thread? thread;
        private ManualResetEvent? stopSignal;

        public ManagementEventWatcher(WqlEventQuery query)
        {
            this.Query = query ?? throw new ArgumentNullException(nameof(query));
        }

        public event EventArrivedEventHandler? EventArrived;

        public WqlEventQuery Query { get; }

        public void Start()
        {
            bool creation = this.Query.EventClassName == "__InstanceCreationEvent";
            if (!creation && this.Query.EventClassName != "__InstanceDeletionEvent")
            {
                throw new NotSupportedException("Only __InstanceCreationEvent and __InstanceDeletionEvent of processes are supported: " + this.Query.EventClassName);
            }

            lock (this.sync)
            {
                if (this.thread != null)
                {
                    return;
                }

                var baseline = ProcessSnapshot.Take();
                var signal = new ManualResetEvent(false);
                this.stopSignal = signal;
                this.thread = new Thread(() => this.Poll(baseline, creation, signal))
                {
                    IsBackground = true,
                    Name = "ManagementEventWatcher " + this.Query.EventClassName
                };
                this.thread.Start();
            }
        }

        /// <summary>
        /// Stops polling. No handler is called after this returns, except one already running, which
        /// is waited for a short while (not at all when Stop is called from a handler).
        /// </summary>
        public void Stop()
        {
            Thread? stopped;
            lock (this.sync)
            {
                stopped = this.thread;
                if (stopped == null)
                {
                    return;
                }

                this.stopSignal!.Set();
                this.thread = null;
                this.stopSignal = null;
            }

            if (stopped != Thread.CurrentThread)
            {
                stopped.Join(StopTimeout);
            }
        }

        public void Dispose()
        {
            this.Stop();
        }

        private void Poll(Dictionary<int, ProcessInfo> previous, bool creation, ManualResetEvent stopSignal)
        {
            var interval = this.Query.WithinInterval > TimeSpan.Zero ? this.Query.WithinInterval : TimeSpan.FromSeconds(1);
            using (stopSignal)
            {
                while (!stopSignal.WaitOne(interval))
                {
                    var current = ProcessSnapshot.Take();
                    // Oldest first, so that a parent's creation is raised before its children's. A pid
                    // that now names another process (another start time) counts as ended and new.
                    var changed = (creation
                            ? current.Values.Where(p => !previous.TryGetValue(p.Id, out var old) || old.StartTime != p.StartTime)
                            : previous.Values.Where(p => !current.TryGetValue(p.Id, out var now) || now.StartTime != p.StartTime))
                        .OrderBy(p => p.StartTime).ThenBy(p => p.Id).ToList();
                    previous = current;

                    foreach (var process in changed)
                    {
                        if (stopSignal.WaitOne(0))
                        {
                            return;
                        }

                        this.Raise(process, creation);
                    }
                }
            }
        }

        private void Raise(ProcessInfo process, bool creation)
        {
            var properties = new PropertyDataCollection(new[]
            {
                new PropertyData("ProcessID", (uint)process.Id),
                new PropertyData("ProcessName", process.Name),
                new PropertyData("ParentProcessID", (uint)process.ParentId),
            });
            var newEvent = new ManagementBaseObject(properties);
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
