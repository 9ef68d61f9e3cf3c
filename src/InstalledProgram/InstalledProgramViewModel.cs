/*
 * Wraps one installed program for the lists. The constructor fixes the icon, IsBroken and Types
 * once from the model, while Name, Size, IsWin32 and IsWinStore read through to it. Labels, State,
 * IsSelectedItem and IsRemoved are settable and notify on each set. IsRemoved also notifies
 * CanSearchLeftovers, which depends on it.
 */
using System.Drawing;
using System.IO;
using Alvario.Infrastructure;
using Alvario.Infrastructure.Uninstall;
using Alvario.Infrastructure.Uninstall.Interfaces;

namespace Alvario.Modules.Uninstall.InstalledProgram
{
    /// <summary>
    /// A program as the lists show it. A Win32 program whose uninstaller file is missing is broken
    /// and has no uninstall type.
    /// </summary>
    public class InstalledProgramViewModel : ViewModelBase, IInstalledProgramViewModel
    {
        private bool isRemoved;
        private bool isSelectedItem;
        private UninstallLabels labels;
        private ProgramUninstallerState state;

        public InstalledProgramViewModel(IInstalledProgramModel installedProgramModel)
        {
            this.InstalledProgramModel = installedProgramModel;
            // Copied at construction, so setting Labels later leaves the model's Labels unchanged.
            this.labels = installedProgramModel.Labels;
            this.Icon = ReadIcon(installedProgramModel.DisplayIcon);
            // File.Exists is false for a null or empty path, so a Win32 program with no uninstall
            // string is broken. Store apps are never broken.
            this.IsBroken = this.IsWin32 && !File.Exists(installedProgramModel.UninstallFileString);

            // For example, a Win32 program with an existing uninstaller and WindowsInstaller 1
            // gets WindowsInstaller. A Store app whose WindowsInstaller is not 1 gets Generic.
            if (this.IsBroken)
                this.Types = UninstallTypes.None;
            else if (installedProgramModel.WindowsInstaller == "1")
                this.Types = UninstallTypes.WindowsInstaller;
            else
                this.Types = UninstallTypes.Generic;
        }

        public IInstalledProgramModel InstalledProgramModel { get; }

        public string Name => this.InstalledProgramModel.Name;

        public long Size => this.InstalledProgramModel.Size;

        /// <summary>
        /// From DisplayIcon ("path,index"); null where there is none or it cannot be read.
        /// </summary>
        public Icon Icon { get; }

        public UninstallTypes Types { get; }

        public bool IsBroken { get; }

        public bool IsWin32 => this.InstalledProgramModel.Types == UninstallTypes.Win32;

        public bool IsWinStore => this.InstalledProgramModel.Types == UninstallTypes.WinStore;

        public bool CanSearchLeftovers => this.IsRemoved && this.IsWin32;

        public UninstallLabels Labels
        {
            get => this.labels;
            set
            {
                this.labels = value;
                this.RaisePropertyChanged(nameof(this.Labels));
            }
        }

        public ProgramUninstallerState State
        {
            get => this.state;
            set
            {
                this.state = value;
                this.RaisePropertyChanged(nameof(this.State));
            }
        }

        public bool IsSelectedItem
        {
            get => this.isSelectedItem;
            set
            {
                this.isSelectedItem = value;
                this.RaisePropertyChanged(nameof(this.IsSelectedItem));
            }
        }

        public bool IsRemoved
        {
            get => this.isRemoved;
            set
            {
                this.isRemoved = value;
                this.RaisePropertyChanged(nameof(this.IsRemoved));
                // CanSearchLeftovers has no setter and derives from IsRemoved, so bindings learn
                // of its change only here.
                this.RaisePropertyChanged(nameof(this.CanSearchLeftovers));
            }
        }

        /// <summary>
        /// For example, "C:\Apps\Foo.exe",0 is cut at the last comma and unquoted to
        /// C:\Apps\Foo.exe. The index is dropped because ExtractAssociatedIcon takes only a path. A
        /// missing file or any exception gives null.
        /// </summary>
        private static Icon ReadIcon(string displayIcon)
        {
            if (string.IsNullOrWhiteSpace(displayIcon)) return null;

            var path = displayIcon.Trim();
            var comma = path.LastIndexOf(',');
            if (comma > 0) path = path.Substring(0, comma);
            path = path.Trim().Trim('"');

            try
            {
                return File.Exists(path) ? Icon.ExtractAssociatedIcon(path) : null;
            }
            catch
            {
                return null;
            }
        }
    }
}
