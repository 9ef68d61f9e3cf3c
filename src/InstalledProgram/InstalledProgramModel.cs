using Alvario.Infrastructure.Uninstall;
using Alvario.Infrastructure.Uninstall.Interfaces;

namespace Alvario.Modules.Uninstall.InstalledProgram
{
    /// <summary>
    /// One installed program as the explorer read it. Public and settable, so the explorer's list
    /// file can be written and read as XML.
    /// </summary>
    public class InstalledProgramModel : IInstalledProgramModel
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string NameRaw { get; set; }

        public string ShortName { get; set; }

        public string Version { get; set; }

        public string Publisher { get; set; }

        public string InstallLocation { get; set; }

        public string UninstallFileString { get; set; }

        public string Arguments { get; set; }

        public string RegistryPath { get; set; }

        public string WindowsInstaller { get; set; }

        public string DisplayIcon { get; set; }

        public string TargetPlatform { get; set; }

        public long Size { get; set; }

        public UninstallTypes Types { get; set; }

        public UninstallLabels Labels { get; set; }

        public bool IsSamePublisherExistInInstalledPrograms { get; set; }

        public bool IsSameShortNameExistInInstalledPrograms { get; set; }

        public bool IsUsingTraces { get; set; }
    }
}
