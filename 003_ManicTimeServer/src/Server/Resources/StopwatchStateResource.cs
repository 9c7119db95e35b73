namespace Oblatix.ManicTime.Server.Resources;

/// <summary>A desktop client's running stopwatch: since when, and the tags and notes it will tag the time with.</summary>
public class StopwatchStateResource
{
    /// <summary>
    /// DateTimeOffset keeps the client's UTC offset together with the start.
    /// </summary>
    public DateTimeOffset? StartTime { get; set; }

    public string[] Tags { get; set; }

    public string Notes { get; set; }
}
