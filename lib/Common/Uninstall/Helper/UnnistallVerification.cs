/*
 * Checks whether any other installed program in a list shares a program's publisher or short name;
 * both checks go through one comparison that takes the field to compare.
 */
namespace Alvario.Common.Uninstall.Helper;

using System;
using System.Collections.Generic;
using System.Linq;

using Infrastructure.Uninstall.Interfaces;

/// <summary>
/// Tells whether another installed program shares a program's publisher or short name.
/// </summary>
public class UnnistallVerification
{
    public bool IsSamePublisherExist(IInstalledProgramModel installedProgramModel, List<IInstalledProgramModel> installedProgramModels)
    {
        return IsSameExist(installedProgramModel, installedProgramModels, model => model.Publisher);
    }

    public bool IsSameShortNameExist(IInstalledProgramModel installedProgramModel, List<IInstalledProgramModel> installedProgramModels)
    {
        return IsSameExist(installedProgramModel, installedProgramModels, model => model.ShortName);
    }

    private static bool IsSameExist(IInstalledProgramModel installedProgramModel, List<IInstalledProgramModel> installedProgramModels, Func<IInstalledProgramModel, string> value)
    {
        var ownValue = value(installedProgramModel);
        // A null or empty value never matches; the program itself is skipped by reference, not by
        // value, and case is ignored, so publishers "abc" and "ABC" on two models count as the
        // same.
        return !string.IsNullOrEmpty(ownValue) && installedProgramModels.Any(model =>
            !ReferenceEquals(model, installedProgramModel) && string.Equals(value(model), ownValue, StringComparison.OrdinalIgnoreCase));
    }
}
