// Stand-in for WMI's process events (System.Management) under Mono: event objects and the process list they come from.
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace System.Management
{
    /// <summary>An event as WMI delivers it, with its named properties.</summary>
    public class ManagementBaseObject
    {
        internal ManagementBaseObject(PropertyDataCollection properties)
        {
            this.Properties = properties;
        }

        public PropertyDataCollection Properties { get; }
    }

    public class PropertyDataCollection : IEnumerable
    {
        private readonly PropertyData[] properties;

        internal PropertyDataCollection(PropertyData[] properties)
        {
            this.properties = properties;
        }

        public int Count => this.properties.Length;

        /// <summary>The property of that name (case-insensitive, as in WMI); KeyNotFoundException if none.</summary>
        public PropertyData this[string propertyName] =>
            this.properties.FirstOrDefault(p => string.Equals(p.Name, propertyName, StringComparison.OrdinalIgnoreCase))
            ?? throw new KeyNotFoundException("Not found: " + propertyName);

        public IEnumerator GetEnumerator() => this.properties.GetEnumerator();
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value)
        {
            this.Name = name;
            this.Value = value;
        }

        public string Name { get; }

        public object Value { get; }
    }

    internal sealed class ProcessInfo
    {
        public ProcessInfo(int id, int parentId, string name, long startTime)
        {
            this.Id = id;
            this.ParentId = parentId;
            this.Name = name;
            this.StartTime = startTime;
        }

        public int Id { get; }

        public int ParentId { get; }

        public string Name { get; }

        /// <summary>Clock ticks after boot (from /proc), which tells a reused pid from its old process.</summary>
        public long StartTime { get; }
    }

    /// <summary>The running processes by id, read from /proc where it exists.</summary>
    internal static class ProcessSnapshot
    {
        public static Dictionary<int, ProcessInfo> Take()
        {
            var result = new Dictionary<int, ProcessInfo>();
            if (!Directory.Exists("/proc/self"))
            {
                foreach (var process in Process.GetProcesses())
                {
                    using (process)
                    {
                        result[process.Id] = new ProcessInfo(process.Id, 0, SafeName(process), 0);
                    }
                }

                return result;
            }

            foreach (var directory in Directory.GetDirectories("/proc"))
            {
                if (int.TryParse(Path.GetFileName(directory), out var id) && ReadStat(id) is ProcessInfo info)
                {
                    result[id] = info;
                }
            }

            return result;
        }

        /// <summary>
        /// Parses /proc/PID/stat: "pid (comm) state ppid ... starttime(22nd field) ...". The comm may
        /// hold spaces and parentheses, so it ends at the last ')'. Null when the process is gone or a zombie.
        /// </summary>
        private static ProcessInfo? ReadStat(int id)
        {
            try
            {
                var stat = File.ReadAllText("/proc/" + id + "/stat");
                int open = stat.IndexOf('('), close = stat.LastIndexOf(')');
                var comm = stat.Substring(open + 1, close - open - 1);
                // Fields after the comm, from the 3rd (state) on.
                var fields = stat.Substring(close + 2).Split(' ');
                if (fields[0] == "Z" || fields[0] == "X")
                {
                    // A zombie has ended; only its exit status waits to be collected (here, the
                    // container's pid 1 may collect orphans late).
                    return null;
                }

                return new ProcessInfo(id, int.Parse(fields[1]), FullName(id, comm), long.Parse(fields[19]));
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is FormatException || e is ArgumentException || e is IndexOutOfRangeException)
            {
                return null;
            }
        }

        /// <summary>
        /// The kernel cuts comm to 15 characters; then the command line's program or script file name
        /// that begins with it is taken, if there is one.
        /// </summary>
        private static string FullName(int id, string comm)
        {
            if (comm.Length < 15)
            {
                return comm;
            }

            try
            {
                var arguments = File.ReadAllText("/proc/" + id + "/cmdline").Split('\0');
                return arguments.Take(2).Select(SafeFileName).FirstOrDefault(n => n.StartsWith(comm, StringComparison.Ordinal)) ?? comm;
            }
            catch (IOException)
            {
                return comm;
            }
        }

        private static string SafeFileName(string path)
        {
            try
            {
                return Path.GetFileName(path);
            }
            catch (ArgumentException)
            {
                return string.Empty;
            }
        }

        private static string SafeName(Process process)
        {
            try
            {
                return process.ProcessName;
            }
            catch (InvalidOperationException)
            {
                return string.Empty;
            }
        }
    }
}
