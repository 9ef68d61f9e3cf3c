/*
 * Describes a view model over installed programs. It exposes scan flags, an observable View
 * collection for binding, running totals, and events for scan completion, uninstall completion and
 * progress, plus operations to refresh, stop and remove programs for a session.
 */
using Alvario.Infrastructure.Uninstall.Interfaces;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Alvario.Modules.Uninstall.AvailablePrograms
{
    public interface IAvailableProgramsViewModel
    {
        bool IsFromContextMenu { get; set; }

        bool IsScanning { get; set; }

        ObservableCollection<IInstalledProgramViewModel> View { get; set; }

        bool IsBackgraundScanCompleted { get; set; }

        /// <summary>
        /// Temp has only a getter, so callers can change the set's contents but cannot replace the
        /// set.
        /// </summary>
        HashSet<IInstalledProgramViewModel> Temp { get; }

        long TotalFoundTemp { get; set; }

        long TotalFound { get; set; }

        event EventHandler<ScanCompletedEventArgs> ScanCompleted;

        event EventHandler<ScanCompletedEventArgs> UninstallCompleted;

        event EventHandler<ProgressEventArgs> ScanProgress;

        void Refresh();

        void RemoveUninstallObjectRange(int sesionId, List<IInstalledProgramModel> programsToRemove);

        IInstalledProgramViewModel SelectedInstalledProgram(IInstalledProgramModel installedProgramModel);

        void Stop();
    }
}
