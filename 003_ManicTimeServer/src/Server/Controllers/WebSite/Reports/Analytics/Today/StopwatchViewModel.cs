using Oblatix.ManicTime.Server.Resources;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Today;

/// <summary>A stopwatch running on a user's device: since when, and the tags and notes it will tag the time with.</summary>
public class StopwatchViewModel
{
    public StopwatchViewModel(StopwatchStateResource stopwatchState)
    {
        StartTime = stopwatchState?.StartTime;
        Tags = stopwatchState?.Tags;
        Notes = stopwatchState?.Notes;
    }

    public DateTimeOffset? StartTime { get; }

    public string[] Tags { get; }

    public string Notes { get; }
}
