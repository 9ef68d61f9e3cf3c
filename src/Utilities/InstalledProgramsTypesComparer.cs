/*
 * Orders installed programs by a group weight and, within equal weights, by name, ignoring case
 * under the invariant culture.
 */
using System;
using System.Collections.Generic;

using Alvario.Infrastructure.Uninstall;
using Alvario.Infrastructure.Uninstall.Interfaces;

namespace Alvario.Modules.Uninstall.Utilities;

public class InstalledProgramsTypesComparer: IComparer<IInstalledProgramViewModel>
{
    public InstalledProgramsTypesComparer()
    {
    }

    public int Compare(
        IInstalledProgramViewModel? thisItem,
        IInstalledProgramViewModel? otherItem)
    {
        // A lower weight sorts first. For example, a program with no types and no labels (0) comes
        // before one with types set (1), which comes before one with only labels (2).
        var diff = this.GetSortWeight(thisItem) - this.GetSortWeight(otherItem);

        if (diff == 0)
        {
            if(thisItem is not null && otherItem is not null)
            {
                return string.Compare(thisItem.Name, otherItem.Name, StringComparison.InvariantCultureIgnoreCase);
            }
        }

        return diff;
    }

    /// <summary>
    /// Returns 3 for names containing the fixed product text. Otherwise it returns 0 when there are
    /// no types and no labels, 2 when there are labels but no types, and 1 when any type is set.
    /// </summary>
    private int GetSortWeight(IInstalledProgramViewModel installedApplicationViewModel)
    {
        if(installedApplicationViewModel.Name is not null)
        {
            if(installedApplicationViewModel.Name.Contains("Borland C++Builder"))
            {
                return 3;
            }
        }
        
        if (installedApplicationViewModel.Types == UninstallTypes.None)
        {
            return installedApplicationViewModel.Labels == UninstallLabels.None
                       ? 0
                       : 2;
        }

        return 1;
    }
}
