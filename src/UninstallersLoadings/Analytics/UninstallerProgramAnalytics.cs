/*
 * Reports one program's uninstall to analytics in three phases: uninstall, leftover search and
 * leftover cleanup, each with a Started call, outcome calls and an interrupted call, all labelled
 * with the program's Name. Each Started method stores the current time in its own field, and the
 * matching completed or interrupted method sends the seconds elapsed since then as a second event,
 * so Started should be called first. Sizes are sent in whole mebibytes and elapsed times in whole
 * seconds. The uninstall events take their action from the program's Types value, and types other
 * than Generic and WindowsInstaller throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alvario.Common.GoogleAnalytics;
using Alvario.Infrastructure;
using Alvario.Infrastructure.Uninstall;
using Alvario.Infrastructure.Uninstall.Interfaces;

namespace Alvario.Modules.Uninstall.UninstallersLoadings.Analytics
{
    public class UninstallerProgramAnalytics
    {
        /// <summary>
        /// Start times default to construction time, so a completed or interrupted call made
        /// without its Started call measures from when this object was created.
        /// </summary>
        private DateTime timeLeftoverCleanupStarted = DateTime.Now;
        private DateTime timeLeftoverSearchStarted = DateTime.Now;
        private DateTime timeStartRemoveApp = DateTime.Now;

        public UninstallerProgramAnalytics(IInstalledProgramViewModel applicationViewModel)
        {
            ApplicationViewModel = applicationViewModel;
        }

        public IInstalledProgramViewModel ApplicationViewModel { get; }

        public void CleanupCompleted(List<ILeftoverItemHierarchicalModel> programLeftovers)
        {
            // Only checked leftovers count toward the size; unchecked ones add 0, and an empty
            // list gives 0.
            var leftoversSize = programLeftovers.Sum(item => item.IsChecked == false ? 0 : item.Size);

            var label = ApplicationViewModel.Name;

            // Dividing bytes by 1048576 gives mebibytes, and Convert.ToInt64 rounds to the nearest
            // whole number with halves going to the even one: 2621440 bytes is 2.5 MiB and is sent
            // as 2.
            AnalyticsTracker.Current.SendEvent(ScreensAnalytics.UninstallAppsLoadings, CategoryAnalytics.Uninstall, ActionAnalytics.CleanupCompleted, label, Convert.ToInt64(leftoversSize / 1048576d));
            // Elapsed seconds since CleanupStarted are rounded the same way, so an interval of
            // 12.5 seconds is sent as 12.
            var interval = (DateTime.Now - timeLeftoverCleanupStarted).TotalSeconds;
            AnalyticsTracker.Current.SendEvent(ScreensAnalytics.UninstallAppsLoadings, CategoryAnalytics.Uninstall, ActionAnalytics.TimeCleanup, label, Convert.ToInt32(interval));

        }

        public void CleanupError()
        {
            var label = ApplicationViewModel.Name;

            AnalyticsTracker.Current.SendEvent(ScreensAnalytics.UninstallAppsLoadings, CategoryAnalytics.Uninstall, ActionAnalytics.CleanupError, label);
        }

        public void CleanupInterruptedTime()
        {

            var label = ApplicationViewModel.Name;
            // Reads the same start time as CleanupCompleted, so either call reports the cleanup's
            // duration, and calling both sends the interval twice.
            var interval = (DateTime.Now - timeLeftoverCleanupStarted).TotalSeconds;
            AnalyticsTracker.Current.SendEvent(ScreensAnalytics.UninstallAppsLoadings, CategoryAnalytics.Uninstall, ActionAnalytics.TimeCleanupInterrupted, label, Convert.ToInt32(interval));
        }

        public void CleanupStarted()
        {

            var label = ApplicationViewModel.Name;
            // Reset before the event is sent, so CleanupCompleted and CleanupInterruptedTime
            // measure from this call.
            timeLeftoverCleanupStarted = DateTime.Now;
            AnalyticsTracker.Current.SendEvent(ScreensAnalytics.UninstallAppsLoadings, CategoryAnalytics.Uninstall, ActionAnalytics.CleanupStarted, label);
        }

        /// <summary>
        /// Takes a size in bytes that the caller has already summed, unlike CleanupCompleted, which
        /// sums the checked leftovers itself.
        /// </summary>
        public void LeftoverSearchCompleted(long leftoversSize)
        {
            var label = ApplicationViewModel.Name;
            AnalyticsTracker.Current.SendEvent(ScreensAnalytics.UninstallAppsLoadings, CategoryAnalytics.Uninstall, ActionAnalytics.LeftoverSearchCompleted, label, Convert.ToInt64(leftoversSize / 1048576d));

            var interval = (DateTime.Now - timeLeftoverSearchStarted).TotalSeconds;
            AnalyticsTracker.Current.SendEvent(ScreensAnalytics.UninstallAppsLoadings, CategoryAnalytics.Uninstall, ActionAnalytics.TimeLeftoversSearch, label, Convert.ToInt32(interval));
        }

        public void LeftoverSearchError()
        {
            var label = ApplicationViewModel.Name;

            AnalyticsTracker.Current.SendEvent(ScreensAnalytics.UninstallAppsLoadings, CategoryAnalytics.Uninstall, ActionAnalytics.LeftoverSearchError, label);
        }

        public void LeftoverSearchInterruptedTime()
        {
            var label = ApplicationViewModel.Name;
            var interval = (DateTime.Now - timeLeftoverSearchStarted).TotalSeconds;
            AnalyticsTracker.Current.SendEvent(ScreensAnalytics.UninstallAppsLoadings, CategoryAnalytics.Uninstall, ActionAnalytics.TimeLeftoversSearchInterrupted, label, Convert.ToInt32(interval));
        }

        public void LeftoverSearchStarted()
        {
            var label = ApplicationViewModel.Name;
            // Sets the start time that LeftoverSearchCompleted and LeftoverSearchInterruptedTime
            // read.
            timeLeftoverSearchStarted = DateTime.Now;
            AnalyticsTracker.Current.SendEvent(ScreensAnalytics.UninstallAppsLoadings, CategoryAnalytics.Uninstall, ActionAnalytics.LeftoverSearchStarted, label);
        }

        public void UninstallCompleted()
        {
            var label = ApplicationViewModel.Name;

            // Generic and WindowsInstaller each send a completed event with the program's size in
            // MiB and a duration event under their own time action; any other value throws
            // ArgumentOutOfRangeException before any event is sent.
            switch (ApplicationViewModel.Types)
            {
                case UninstallTypes.Generic:
                    AnalyticsTracker.Current.SendEvent(ScreensAnalytics.UninstallAppsLoadings, CategoryAnalytics.Uninstall, ActionAnalytics.GenericPortableCompleted, label, Convert.ToInt64(ApplicationViewModel.Size / 1048576d));
                    var intervalGeneric = (DateTime.Now - timeStartRemoveApp).TotalSeconds;
                    AnalyticsTracker.Current.SendEvent(ScreensAnalytics.UninstallAppsLoadings, CategoryAnalytics.Uninstall, ActionAnalytics.TimeUninstall, label, Convert.ToInt32(intervalGeneric));
                    break;

                case UninstallTypes.WindowsInstaller:
                {
                    AnalyticsTracker.Current.SendEvent(ScreensAnalytics.UninstallAppsLoadings, CategoryAnalytics.Uninstall, ActionAnalytics.WindowsInstallerCompleted, label, Convert.ToInt64(ApplicationViewModel.Size / 1048576d));
                    var intervalWI = (DateTime.Now - timeStartRemoveApp).TotalSeconds;
                    AnalyticsTracker.Current.SendEvent(ScreensAnalytics.UninstallAppsLoadings, CategoryAnalytics.Uninstall, ActionAnalytics.TimeUninstallWi, label, Convert.ToInt32(intervalWI));
                    break;
                }

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Sends the given finish kind as the event value by casting the enum to long.
        /// </summary>
        public void UninstallFullyFinished(UninstallFullyFinishedType finishedType)
        {

            var label = ApplicationViewModel.Name;
            AnalyticsTracker.Current.SendEvent(ScreensAnalytics.UninstallAppsLoadings, CategoryAnalytics.Uninstall, ActionAnalytics.UninstallFullyFinished, label, (long)finishedType);
        }

        public void UninstallFullyFinished()
        {

            var label = ApplicationViewModel.Name;
            var finishedType = UninstallFullyFinishedType.JustOpenUninstaller;
            // Defaults to JustOpenUninstaller and switches to InformationFromTraceUsed only when
            // the program model reports IsUsingTraces.
            if (ApplicationViewModel.InstalledProgramModel.IsUsingTraces)
            {
                finishedType = UninstallFullyFinishedType.InformationFromTraceUsed;
            }
            AnalyticsTracker.Current.SendEvent(ScreensAnalytics.UninstallAppsLoadings, CategoryAnalytics.Uninstall, ActionAnalytics.UninstallFullyFinished, label, (long)finishedType);
        }

        public void UninstallInterruptedTime()
        {
            var label = ApplicationViewModel.Name;
            // Shares timeStartRemoveApp with UninstallCompleted, so this reports the time since
            // the last UninstallStarted.
            var interval = (DateTime.Now - timeStartRemoveApp).TotalSeconds;
            AnalyticsTracker.Current.SendEvent(ScreensAnalytics.UninstallAppsLoadings, CategoryAnalytics.Uninstall, ActionAnalytics.UninstallInterruptedTime, label, Convert.ToInt32(interval));
        }

        public void UninstallStarted()
        {

            var label = ApplicationViewModel.Name;

            var uninstallType = ApplicationViewModel.Types;
            // The start time is set before the type is checked, so an unknown type still resets
            // the timer even though it throws without sending an event.
            timeStartRemoveApp = DateTime.Now;
            switch (uninstallType)
            {
                case UninstallTypes.Generic:
                    AnalyticsTracker.Current.SendEvent(ScreensAnalytics.UninstallAppsLoadings, CategoryAnalytics.Uninstall, ActionAnalytics.GenericPortableStarted, label);
                    break;

                case UninstallTypes.WindowsInstaller:
                    AnalyticsTracker.Current.SendEvent(ScreensAnalytics.UninstallAppsLoadings, CategoryAnalytics.Uninstall, ActionAnalytics.WindowsInstallerStarted, label);

                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
