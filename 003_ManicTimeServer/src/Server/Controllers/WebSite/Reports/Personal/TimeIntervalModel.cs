namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Personal;

/// <summary>A time range the web UI selected, from its start to its end.</summary>
public class TimeIntervalModel
{
    public DateTimeOffset Start { get; set; }

    public DateTimeOffset End { get; set; }
}
