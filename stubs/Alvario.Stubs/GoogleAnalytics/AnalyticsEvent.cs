// Part of the analytics service client stand-in: one event as it would have been sent.
namespace Alvario.Common.GoogleAnalytics;

public class AnalyticsEvent
{
    public AnalyticsEvent(ScreensAnalytics screen, CategoryAnalytics category, ActionAnalytics action, string label, long? value)
    {
        this.Screen = screen;
        this.Category = category;
        this.Action = action;
        this.Label = label;
        this.Value = value;
    }

    public ScreensAnalytics Screen { get; }

    public CategoryAnalytics Category { get; }

    public ActionAnalytics Action { get; }

    public string Label { get; }

    public long? Value { get; }
}
