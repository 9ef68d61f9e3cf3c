/*
 * Compares view models by their programs' Id and Name, ordinally and with case, so Foo and foo are
 * two programs. The same reference, two nulls included, counts as equal.
 */
using System.Collections.Generic;
using Alvario.Infrastructure.Uninstall.Interfaces;

namespace Alvario.Modules.Uninstall.AvailablePrograms
{
    /// <summary>
    /// Two view models are the same program when their models' Id and Name are equal.
    /// </summary>
    public class InstalledProgramViewModelEqualityComparer : IEqualityComparer<IInstalledProgramViewModel>
    {
        public bool Equals(IInstalledProgramViewModel x, IInstalledProgramViewModel y)
        {
            if (ReferenceEquals(x, y)) return true;
            if (x?.InstalledProgramModel == null || y?.InstalledProgramModel == null) return false;

            return x.InstalledProgramModel.Id == y.InstalledProgramModel.Id && x.InstalledProgramModel.Name == y.InstalledProgramModel.Name;
        }

        public int GetHashCode(IInstalledProgramViewModel obj)
        {
            var model = obj.InstalledProgramModel;
            // Equal items share Id and Name, and therefore share a hash. A null model, Id or Name
            // adds 0.
            return ((model?.Id?.GetHashCode() ?? 0) * 397) ^ (model?.Name?.GetHashCode() ?? 0);
        }
    }
}
