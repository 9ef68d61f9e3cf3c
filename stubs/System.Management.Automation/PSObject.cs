// Stand-in for PowerShell and the Store's package manager under Mono: the objects a command gives back.
using System.Collections.Generic;

namespace System.Management.Automation
{
    public class PSObject
    {
        internal PSObject(Dictionary<string, object> values)
        {
            this.Properties = new PSMemberInfoCollection(values);
        }

        public PSMemberInfoCollection Properties { get; }
    }

    /// <summary>The properties of a PSObject; the indexer gives null for a name it does not have, as PowerShell does.</summary>
    public class PSMemberInfoCollection
    {
        private readonly Dictionary<string, object> values;

        internal PSMemberInfoCollection(Dictionary<string, object> values)
        {
            this.values = new Dictionary<string, object>(values, StringComparer.OrdinalIgnoreCase);
        }

        public PSPropertyInfo? this[string name] => this.values.TryGetValue(name, out var value) ? new PSPropertyInfo(value) : null;
    }

    public class PSPropertyInfo
    {
        internal PSPropertyInfo(object value)
        {
            this.Value = value;
        }

        public object Value { get; }
    }
}
