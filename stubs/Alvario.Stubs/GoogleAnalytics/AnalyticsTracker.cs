// Stand-in for the analytics service client: it keeps the events sent, in order, and sends
// nothing anywhere.
namespace Alvario.Common.GoogleAnalytics;

using System.Collections.Generic;

public class AnalyticsTracker
{
    private readonly List<AnalyticsEvent> sentEvents = new List<AnalyticsEvent>();

    public static AnalyticsTracker Current { get; } = new AnalyticsTracker();

    /// <summary>
    /// A copy of the events sent so far, oldest first.
    /// </summary>
    public List<AnalyticsEvent> SentEvents
    {
        get
        {
            lock (this.sentEvents)
            {
                return new List<AnalyticsEvent>(this.sentEvents);
            }
        }
    }

    public void SendEvent(ScreensAnalytics screen, CategoryAnalytics category, ActionAnalytics action, string label)
    {
        this.Keep(new AnalyticsEvent(screen, category, action, label, null));
    }

    public void SendEvent(ScreensAnalytics screen, CategoryAnalytics category, ActionAnalytics action, string label, long value)
    {
        this.Keep(new AnalyticsEvent(screen, category, action, label, value));
    }

    private void Keep(AnalyticsEvent analyticsEvent)
    {
        lock (this.sentEvents)
        {
            this.sentEvents.Add(analyticsEvent);
        }
    }
}
