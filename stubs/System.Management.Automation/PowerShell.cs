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
    /// Remove-AppxPackage are known; any other command throws CommandNotFoundException.
    /// </summary>
    public sealed class PowerShell : IDisposable
    {
        private readonly List<object?> arguments = new List<object?>();
        private readonly Dictionary<string, object?> parameters = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        private string? command;

        private PowerShell()
        {
        }

        public Runspace? Runspace { get; set; }

        public static PowerShell Create() => new PowerShell();

        public PowerShell AddCommand(string cmdlet)
        {
            if (this.command != null)
            {
                throw new NotSupportedException("Only one command can be run: " + cmdlet);
            }

            this.command = cmdlet ?? throw new ArgumentNullException(nameof(cmdlet));
            return this;
        }

        public PowerShell AddParameter(string parameterName, object? value)
        {
            this.parameters[parameterName] = value;
            return this;
        }

        public PowerShell AddArgument(object? value)
        {
            this.arguments.Add(value);
            return this;
        }

        public Collection<PSObject> Invoke()
        {
            if (string.Equals(this.command, "Get-AppxPackage", StringComparison.OrdinalIgnoreCase))
            {
                var name = this.Single("Name");
                return new Collection<PSObject>(AppxPackage.All()
                    .Where(p => name == null || p.Name == name || p.PackageFullName == name)
                    .Select(p => p.ToPSObject())
                    .ToList());
            }

            if (string.Equals(this.command, "Remove-AppxPackage", StringComparison.OrdinalIgnoreCase))
            {
                var fullName = this.Single("Package") ?? throw new ArgumentException("Remove-AppxPackage needs -Package.");
                AppxPackage.Remove(fullName);
                return new Collection<PSObject>();
            }

            throw new CommandNotFoundException(this.command ?? string.Empty);
        }

        public void Dispose()
        {
        }

        /// <summary>The value given by the named parameter or else by the first argument, as text.</summary>
        private string? Single(string parameterName)
        {
            var value = this.parameters.TryGetValue(parameterName, out var named) ? named : this.arguments.FirstOrDefault();
            return value?.ToString();
        }
    }

    public class CommandNotFoundException : Exception
    {
        public CommandNotFoundException(string commandName)
            : base("The term '" + commandName + "' is not recognized as the name of a cmdlet.")
        {
            this.CommandName = commandName;
        }

        public string CommandName { get; }
    }

    /// <summary>An installed Store package: a folder named Name_Version_Architecture__PublisherId.</summary>
    internal sealed class AppxPackage
    {
        private AppxPackage(string folder, string name, string version, string architecture, string publisherId)
        {
            this.InstallLocation = folder;
            this.PackageFullName = Path.GetFileName(folder);
            this.Name = name;
            this.Version = version;
            this.Architecture = architecture;
            this.Publisher = publisherId;
        }

        public string Name { get; }

        public string PackageFullName { get; }

        public string Version { get; }

        public string Architecture { get; }

        public string Publisher { get; }

        public string InstallLocation { get; }

        /// <summary>Every package folder; none when WINDOWSAPPS is not set or names no folder.</summary>
        public static IEnumerable<AppxPackage> All()
        {
            var root = Environment.GetEnvironmentVariable("WINDOWSAPPS");
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
            {
                return Enumerable.Empty<AppxPackage>();
            }

            return Directory.GetDirectories(root).OrderBy(d => d, StringComparer.Ordinal).Select(Parse).Where(p => p != null).Select(p => p!).ToList();
        }

        /// <summary>Deletes the folder of the package with that full name; throws if there is none.</summary>
        public static void Remove(string packageFullName)
        {
            var package = All().FirstOrDefault(p => p.PackageFullName == packageFullName)
                ?? throw new ArgumentException("Package was not found: " + packageFullName);
            Directory.Delete(package.InstallLocation, true);
        }

        public PSObject ToPSObject() => new PSObject(new[]
        {
            new PSPropertyInfo("Name", this.Name),
            new PSPropertyInfo("PackageFullName", this.PackageFullName),
            new PSPropertyInfo("Version", this.Version),
            new PSPropertyInfo("Architecture", this.Architecture),
            new PSPropertyInfo("Publisher", this.Publisher),
            new PSPropertyInfo("InstallLocation", this.InstallLocation),
        });

        /// <summary>
        /// Null for a folder whose name is not Name_Version_Architecture_ResourceId_PublisherId (the
        /// resource id is mostly empty).
        /// </summary>
        private static AppxPackage? Parse(string folder)
        {
            var parts = Path.GetFileName(folder).Split('_');
            if (parts.Length != 5 || parts.Where((p, i) => i != 3).Any(p => p.Length == 0))
            {
                return null;
            }

            return new AppxPackage(folder, parts[0], parts[1], parts[2], parts[4]);
        }
    }
}
