// Stand-in for WMI's process events (System.Management) under Mono: the event objects and the process list they come from.
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    /// <summary>An event as WMI delivers it, with its named properties.</summary>
    public class ManagementBaseObject
    {
        internal ManagementBaseObject(Dictionary<string, object> values)
        {
            this.Properties = new PropertyDataCollection(values);
        }

        public PropertyDataCollection Properties { get; }
    }

    public class PropertyDataCollection
    {
        private readonly Dictionary<string, object> values;

        internal PropertyDataCollection(Dictionary<string, object> values)
        {
            this.values = new Dictionary<string, object>(values, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>The property of that name (case-insensitive, as in WMI); KeyNotFoundException if none.</summary>
        public PropertyData this[string propertyName] => new PropertyData(this.values[propertyName]);
    }

    public class PropertyData
    {
        internal PropertyData(object value)
        {
            this.Value = value;
        }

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

        /// <summary>The kernel's name of the process: its program's or script's file name, cut to 15 characters.</summary>
        public string Name { get; }

        /// <summary>Clock ticks after boot, which tells a reused pid from its old process.</summary>
        public long StartTime { get; }
    }

    /// <summary>The running processes by id, read from /proc.</summary>
    internal static class ProcessSnapshot
    {
        public static Dictionary<int, ProcessInfo> Take()
        {
            var result = new Dictionary<int, ProcessInfo>();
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
        /// Parses /proc/PID/stat: "pid (comm) state ppid ... starttime(22nd field) ...". The comm may hold spaces
        /// and parentheses, so it ends at the last ')'. Null when the process is gone or a zombie (it has ended;
        /// only its exit status waits to be collected, which the container's pid 1 may do late).
        /// </summary>
        private static ProcessInfo? ReadStat(int id)
        {
            try
            {
                var stat = File.ReadAllText("/proc/" + id + "/stat");
                int open = stat.IndexOf('('), close = stat.LastIndexOf(')');
                var fields = stat.Substring(close + 2).Split(' ');
                return fields[0] == "Z" || fields[0] == "X"
                    ? null
                    : new ProcessInfo(id, int.Parse(fields[1]), stat.Substring(open + 1, close - open - 1), long.Parse(fields[19]));
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is FormatException || e is ArgumentException || e is IndexOutOfRangeException)
            {
                return null;
            }
        }
    }
}
