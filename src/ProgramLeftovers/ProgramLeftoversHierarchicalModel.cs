/*
 * Leftover node built from one found leftover item. It starts checked, so it is selected for
 * removal by default. It copies the item's name, puts the item's path in UninstallString, where it
 * is used for opening the location, and keeps the item itself as Id.
 */
namespace Alvario.Modules.Uninstall.ProgramLeftovers
{
    using System.Diagnostics;
    using Infrastructure.Uninstall.Interfaces;
    using Infrastructure.Uninstall.Leftovers;

    [DebuggerDisplay("{" + nameof(Name) + "}")]
    public class ProgramLeftoversHierarchicalModel : LeftoverItemHierarchicalModel
    {
        public ProgramLeftoversHierarchicalModel(
            TrashType trashType,
            ILeftoverItemModel uninstallString)
        {
            this.IsChecked = true;
            this.Name = uninstallString.Name;
            this.TrashType = trashType;
            this.UninstallString = uninstallString.Path;
            this.Id = uninstallString;
        }
    }
}
