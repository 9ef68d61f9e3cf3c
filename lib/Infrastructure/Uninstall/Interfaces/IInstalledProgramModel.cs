/*
 * Read-only data of one installed program, covering names, version, publisher, paths, uninstall
 * command, size, kind and labels, plus three settable flags.
 */
namespace Alvario.Infrastructure.Uninstall.Interfaces;

public interface IInstalledProgramModel
{
    string Id { get; }

    string Name { get; }

    string NameRaw { get; }

    string ShortName { get; }

    string Version { get; }

    string Publisher { get; }

    string InstallLocation { get; }

    string UninstallFileString { get; }

    string Arguments { get; }

    string RegistryPath { get; }

    string WindowsInstaller { get; }

    string DisplayIcon { get; }

    string TargetPlatform { get; }

    long Size { get; }

    UninstallTypes Types { get; }

    UninstallLabels Labels { get; }

    /// <summary>
    /// Unlike the rest, these three flags have setters and can change after the model is built.
    /// </summary>
    bool IsSamePublisherExistInInstalledPrograms { get; set; }

    bool IsSameShortNameExistInInstalledPrograms { get; set; }

    bool IsUsingTraces { get; set; }
}
