// Part of the analytics service client stand-in: the screens, categories and actions that the
// module's analytics name.
namespace Alvario.Common.GoogleAnalytics;

public enum ScreensAnalytics
{
    UninstallAppsLoadings
}

public enum CategoryAnalytics
{
    Uninstall
}

public enum ActionAnalytics
{
    GenericPortableStarted,
    GenericPortableCompleted,
    WindowsInstallerStarted,
    WindowsInstallerCompleted,
    TimeUninstall,
    TimeUninstallWi,
    UninstallInterruptedTime,
    UninstallFullyFinished,
    LeftoverSearchStarted,
    LeftoverSearchCompleted,
    LeftoverSearchError,
    TimeLeftoversSearch,
    TimeLeftoversSearchInterrupted,
    CleanupStarted,
    CleanupCompleted,
    CleanupError,
    TimeCleanup,
    TimeCleanupInterrupted,
    MultiUninstallStarted,
    MultiUninstallCompleted,
    MultiUninstallCleanupStarted,
    MultiUninstallCleanupCompleted
}
