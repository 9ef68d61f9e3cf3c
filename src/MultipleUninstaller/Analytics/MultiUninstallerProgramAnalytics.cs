/*
 * Sends one analytics event for each stage of a multi-program uninstall, always under the
 * UninstallAppsLoadings screen and Uninstall category with the fixed label
 * "RemoveProgramsMultiple". The event value is a count taken from the list passed in. The three
 * methods other than MultiUninstallStarted count the items whose IsRemoved is set at the moment of
 * the call, while MultiUninstallStarted counts every item. If counting fails, the error is logged
 * and the event still goes out with a value of 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alvario.Common.GoogleAnalytics;
using Alvario.Infrastructure;
using Alvario.Infrastructure.Uninstall.Interfaces;
using Alvario.Modules.Logging.Loggers;

namespace Alvario.Modules.Uninstall.MultipleUninstaller.Analytics
{
    /// <summary>
    /// Holds no state, so one instance can report any number of runs and its methods can be called
    /// in any order.
    /// </summary>
    public class MultiUninstallerProgramAnalytics
    {
        public MultiUninstallerProgramAnalytics()
        {
        }

        public void MultiUninstallCleanupCompleted(List<IInstalledProgramViewModel> selectedForMultipleUninstall)
        {
            // Stays 0 if the count below throws, so a null list still produces an event with value
            // 0 instead of passing an exception to the caller.
            int successCleanupUninstallations = 0;
            try
            {
                successCleanupUninstallations = selectedForMultipleUninstall.Where(item => item.IsRemoved).ToList().Count;
            }
            catch (Exception ex)
            {
                LoggersUm.Current.LogInfo("Exception on gathering statistic in UninstallerProgramAnalytics.cs", ex);
            }

            AnalyticsTracker.Current.SendEvent(ScreensAnalytics.UninstallAppsLoadings, CategoryAnalytics.Uninstall, ActionAnalytics.MultiUninstallCleanupCompleted, "RemoveProgramsMultiple", successCleanupUninstallations);
        }

        public void MultiUninstallCleanupStarted(List<IInstalledProgramViewModel> selectedForMultipleUninstall)
        {
            int successCleanupUninstallations = 0;
            try
            {
                // Uses the same IsRemoved filter as the completed events, so the value is the
                // number of items already removed when cleanup begins; for example, 5 selected
                // with 3 removed sends 3.
                successCleanupUninstallations = selectedForMultipleUninstall.Where(item => item.IsRemoved).ToList().Count;
            }
            catch (Exception ex)
            {
                LoggersUm.Current.LogInfo("Exception on gathering statistic in MultiUninstallerProgramAnalytics.cs", ex);
            }

            AnalyticsTracker.Current.SendEvent(ScreensAnalytics.UninstallAppsLoadings, CategoryAnalytics.Uninstall, ActionAnalytics.MultiUninstallCleanupStarted, "RemoveProgramsMultiple", successCleanupUninstallations);
        }

        public void MultiUninstallCompleted(List<IInstalledProgramViewModel> selectedForMultipleUninstall)
        {

            int successUninstallations = 0;
            try
            {
                successUninstallations = selectedForMultipleUninstall.Where(item => item.IsRemoved).ToList().Count;
            }
            catch (Exception ex)
            {
                LoggersUm.Current.LogInfo("Exception on gathering statistic in UninstallerProgramAnalytics.cs", ex);
            }

            AnalyticsTracker.Current.SendEvent(ScreensAnalytics.UninstallAppsLoadings, CategoryAnalytics.Uninstall, ActionAnalytics.MultiUninstallCompleted, "RemoveProgramsMultiple", successUninstallations);
        }

        public void MultiUninstallStarted(List<IInstalledProgramViewModel> selectedForMultipleUninstall)
        {
            int totalUninstallations = 0;
            try
            {
                // Counts every selected item, removed or not; a null list throws here, is logged,
                // and leaves the total at 0.
                totalUninstallations = selectedForMultipleUninstall.Count;
            }
            catch (Exception ex)
            {
                LoggersUm.Current.LogInfo("Exception on gathering statistic in UninstallerProgramAnalytics.cs", ex);
            }
            AnalyticsTracker.Current.SendEvent(ScreensAnalytics.UninstallAppsLoadings, CategoryAnalytics.Uninstall, ActionAnalytics.MultiUninstallStarted, "RemoveProgramsMultiple", totalUninstallations);
        }
    }
}
