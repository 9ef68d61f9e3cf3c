// Stand-in for PowerShell and the Store's package manager under Mono: the objects a command gives back.
using System.Collections;
using System.Linq;

namespace System.Management.Automation
{
    public class PSObject
    {
        internal PSObject(PSPropertyInfo[] properties)
        {
            this.Properties = new PSMemberInfoCollection(properties);
        }

        public PSMemberInfoCollection Properties { get; }

        public override string ToString() => this.Properties["Name"]?.Value?.ToString() ?? string.Empty;
    }

    /// <summary>The properties of a PSObject; the indexer gives null for a name it does not have, as PowerShell does.</summary>
    public class PSMemberInfoCollection : IEnumerable
    {
        private readonly PSPropertyInfo[] properties;

        internal PSMemberInfoCollection(PSPropertyInfo[] properties)
        {
            this.properties = properties;
        }

        public PSPropertyInfo? this[string name] =>
            this.properties.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

        public IEnumerator GetEnumerator() => this.properties.GetEnumerator();
    }

    public class PSPropertyInfo
    {
        internal PSPropertyInfo(string name, object? value)
        {
            this.Name = name;
            this.Value = value;
        }

        public string Name { get; }

        public object? Value { get; }
    }
}
