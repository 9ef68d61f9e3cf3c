/*
 * Top-level tree node for one installed program. It starts unchecked, takes the program's name and
 * icon, keeps the program's view model, and is marked with the ApplicationRoot trash type so that
 * leftover nodes can be placed under it.
 */
namespace Alvario.Modules.Uninstall.ProgramLeftovers
{
    using System.Diagnostics;
    using Infrastructure.Uninstall.Interfaces;

    [DebuggerDisplay("{" + nameof(Name) + "}")]
    public class ApplicationRootLeftoverHierarchicalModel : LeftoverItemHierarchicalModel
    {
        public ApplicationRootLeftoverHierarchicalModel(
            IInstalledProgramViewModel installedProgramViewModel)
        {
            this.IsChecked = false;
            this.Name = installedProgramViewModel.Name;
            this.TrashType = TrashType.ApplicationRoot;

            this.InstalledApplicationViewModel = installedProgramViewModel;

            this.Icon = installedProgramViewModel.Icon;
        }

        public System.Drawing.Icon Icon { get; }

        public IInstalledProgramViewModel InstalledApplicationViewModel { get; }
    }
}
