/*
 * Checks the events that UninstallerProgramAnalytics and MultiUninstallerProgramAnalytics record
 * in the process-wide AnalyticsTracker.Current. Each test instance counts the events already kept
 * when it is made, and Sent skips that many, so the assertions see only what the test itself sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alvario.Common.GoogleAnalytics;
using Alvario.Common.Uninstall.Leftovers;
using Alvario.Infrastructure.Uninstall;
using Alvario.Infrastructure.Uninstall.Interfaces;
using Alvario.Modules.Uninstall.InstalledProgram;
using Alvario.Modules.Uninstall.MultipleUninstaller.Analytics;
using Alvario.Modules.Uninstall.ProgramLeftovers;
using Alvario.Modules.Uninstall.UninstallersLoadings.Analytics;
using Xunit;

namespace Alvario.Modules.Uninstall.Tests
{
    /// <summary>
    /// The events that the analytics classes send, read back from the analytics client.
    /// </summary>
    public class AnalyticsTests
    {
        private const long MiB = 1048576;
        /// <summary>
        /// xUnit makes a new instance for each test, so this count is taken again before every
        /// test.
        /// </summary>
        private readonly int sentBefore = AnalyticsTracker.Current.SentEvents.Count;

        /// <summary>
        /// The WindowsInstaller flag alone sets the view model's Types: "1" gives WindowsInstaller
        /// and "0" gives Generic, though every model here is Win32.
        /// </summary>
        [Theory]
        [InlineData("0", UninstallTypes.Generic, ActionAnalytics.GenericPortableStarted, ActionAnalytics.GenericPortableCompleted, ActionAnalytics.TimeUninstall)]
        [InlineData("1", UninstallTypes.WindowsInstaller, ActionAnalytics.WindowsInstallerStarted, ActionAnalytics.WindowsInstallerCompleted, ActionAnalytics.TimeUninstallWi)]
        public void UninstallStartedAndCompletedSendTheirTypesActions(string windowsInstaller, UninstallTypes types, ActionAnalytics started, ActionAnalytics completed, ActionAnalytics time)
        {
            // 7.25 MiB, which the completed event reports as 7 whole MiB. The time event carries 0
            // because both calls run back to back.
            var program = Program("Editor", windowsInstaller, 7 * MiB + MiB / 4);
            Assert.Equal(types, program.Types);
            var analytics = new UninstallerProgramAnalytics(program);

            analytics.UninstallStarted();
            analytics.UninstallCompleted();

            // The started event carries no value at all.
            Assert.Equal(
                new[] { (started, "Editor", (long?)null), (completed, "Editor", 7), (time, "Editor", 0) },
                this.Sent().Select(sent => (sent.Action, sent.Label, sent.Value)));
            Assert.All(this.Sent(), sent => Assert.Equal((ScreensAnalytics.UninstallAppsLoadings, CategoryAnalytics.Uninstall), (sent.Screen, sent.Category)));
        }

        [Fact]
        public void UninstallOfABrokenProgramThrowsBeforeSending()
        {
            // The uninstaller file does not exist, so the program is broken, and the registry
            // tests show that a broken entry gets Types None. Both calls throw before anything
            // reaches the tracker.
            var analytics = new UninstallerProgramAnalytics(new InstalledProgramViewModel(new InstalledProgramModel { Name = "Broken", Types = UninstallTypes.Win32, UninstallFileString = "/no/such/uninstaller" }));

            Assert.Throws<ArgumentOutOfRangeException>(() => analytics.UninstallStarted());
            Assert.Throws<ArgumentOutOfRangeException>(() => analytics.UninstallCompleted());
            Assert.Empty(this.Sent());
        }

        [Fact]
        public void CleanupCompletedSumsCheckedLeftoversInMiBRoundedHalfToEven()
        {
            var analytics = new UninstallerProgramAnalytics(Program("Editor", "0", 0));
            // Only checked items count: 1.5 MiB + 1 MiB = 2.5 MiB, which rounds half to even to 2,
            // where rounding away from zero would give 3. The unchecked 5 MiB is left out.
            var leftovers = new List<ILeftoverItemHierarchicalModel> { Leftover(MiB + MiB / 2, true), Leftover(MiB, true), Leftover(5 * MiB, false) };

            analytics.CleanupCompleted(leftovers);

            Assert.Equal((ActionAnalytics.CleanupCompleted, (long?)2), (this.Sent()[0].Action, this.Sent()[0].Value));
            Assert.Equal(ActionAnalytics.TimeCleanup, this.Sent()[1].Action);
        }

        [Theory]
        [InlineData(false, UninstallFullyFinishedType.JustOpenUninstaller)]
        [InlineData(true, UninstallFullyFinishedType.InformationFromTraceUsed)]
        public void UninstallFullyFinishedTellsWhetherTracesWereUsed(bool isUsingTraces, UninstallFullyFinishedType expected)
        {
            var program = Program("Editor", "0", 0);
            program.InstalledProgramModel.IsUsingTraces = isUsingTraces;

            new UninstallerProgramAnalytics(program).UninstallFullyFinished();

            // The value is the enum member as a number, and it comes in a single event.
            Assert.Equal((ActionAnalytics.UninstallFullyFinished, (long?)expected), (this.Sent().Single().Action, this.Sent().Single().Value));
        }

        [Fact]
        public void MultiUninstallEventsCountSelectedOrRemovedPrograms()
        {
            var selected = new List<IInstalledProgramViewModel> { Program("A", "0", 0), Program("B", "0", 0), Program("C", "0", 0) };
            selected[1].IsRemoved = true;
            var analytics = new MultiUninstallerProgramAnalytics();

            // The started event counts all three selected programs. The other three events count
            // only B, the one marked removed.
            analytics.MultiUninstallStarted(selected);
            analytics.MultiUninstallCompleted(selected);
            analytics.MultiUninstallCleanupStarted(selected);
            analytics.MultiUninstallCleanupCompleted(selected);

            Assert.Equal(
                new[] { (ActionAnalytics.MultiUninstallStarted, (long?)3), (ActionAnalytics.MultiUninstallCompleted, 1), (ActionAnalytics.MultiUninstallCleanupStarted, 1), (ActionAnalytics.MultiUninstallCleanupCompleted, 1) },
                this.Sent().Select(sent => (sent.Action, sent.Value)));
            // All four events carry the same fixed label rather than a program name.
            Assert.All(this.Sent(), sent => Assert.Equal("RemoveProgramsMultiple", sent.Label));
        }

        /// <summary>
        /// /bin/sh is an existing file, so these programs are not broken and keep a real Types.
        /// </summary>
        private static InstalledProgramViewModel Program(string name, string windowsInstaller, long size)
        {
            return new InstalledProgramViewModel(new InstalledProgramModel
            {
                Name = name, Types = UninstallTypes.Win32, UninstallFileString = "/bin/sh", WindowsInstaller = windowsInstaller, Size = size
            });
        }

        private static ILeftoverItemHierarchicalModel Leftover(long size, bool isChecked)
        {
            return new ProgramLeftoversHierarchicalModel(TrashType.File, new LeftoverItemModel("/tmp/leftover", "leftover", false, null)) { Size = size, IsChecked = isChecked };
        }

        private List<AnalyticsEvent> Sent()
        {
            // SentEvents returns a copy, so this list does not change as later events arrive.
            return AnalyticsTracker.Current.SentEvents.Skip(this.sentBefore).ToList();
        }
    }
}
