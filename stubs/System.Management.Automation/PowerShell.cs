// Stand-in for PowerShell and the Store's package manager under Mono: Get-AppxPackage and Remove-AppxPackage
// over the package folders inside the folder that the WINDOWSAPPS environment variable names.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Management.Automation.Runspaces;

namespace System.Management.Automation
{
    /// <summary>
    /// Runs one command, built with AddCommand, AddParameter and AddArgument. Only Get-AppxPackage and
    /// Remove-AppxPackage are known; any other command throws.
    /// </summary>
    public sealed class PowerShell : IDisposable
    {
        private string? command;
        private object? value;

        private PowerShell()
        {
        }

        public Runspace? Runspace { get; set; }

        public static PowerShell Create() => new PowerShell();

        public PowerShell AddCommand(string cmdlet)
        {
            this.command = cmdlet;
            return this;
        }

        /// <summary>Each command here takes one value, named (Remove-AppxPackage -Package) or not (Get-AppxPackage).</summary>
        public PowerShell AddParameter(string parameterName, object? value) => this.AddArgument(value);

        public PowerShell AddArgument(object? value)
        {
            this.value = value;
            return this;
        }

        public Collection<PSObject> Invoke()
        {
            var name = this.value?.ToString();
            switch (this.command)
            {
                case "Get-AppxPackage":
                    // All packages, or those whose Name or PackageFullName is the one given.
                    return new Collection<PSObject>(Packages()
                        .Where(p => name == null || name.Equals(p.Properties["Name"]!.Value) || name.Equals(p.Properties["PackageFullName"]!.Value))
                        .ToList());
                case "Remove-AppxPackage":
                    // Throws where no package has that full name.
                    var package = Packages().First(p => name != null && name.Equals(p.Properties["PackageFullName"]!.Value));
                    Directory.Delete((string)package.Properties["InstallLocation"]!.Value, true);
                    return new Collection<PSObject>();
                default:
                    throw new NotSupportedException("The term '" + this.command + "' is not recognized as the name of a cmdlet.");
            }
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// The folders named Name_Version_Architecture_ResourceId_PublisherId (the resource id is mostly empty) inside
        /// the folder that WINDOWSAPPS names; none where it is not set or names no folder.
        /// </summary>
        private static IEnumerable<PSObject> Packages()
        {
            var root = Environment.GetEnvironmentVariable("WINDOWSAPPS");
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
            {
                return Enumerable.Empty<PSObject>();
            }

            return from folder in Directory.GetDirectories(root).OrderBy(d => d, StringComparer.Ordinal)
                   let parts = Path.GetFileName(folder).Split('_')
                   where parts.Length == 5
                   select new PSObject(new Dictionary<string, object>
                   {
                       ["Name"] = parts[0],
                       ["PackageFullName"] = Path.GetFileName(folder),
                       ["Version"] = parts[1],
                       ["Architecture"] = parts[2],
                       ["Publisher"] = parts[4],
                       ["InstallLocation"] = folder,
                   });
        }
    }
}
