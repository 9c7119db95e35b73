using Oblatix.ManicTime.Shared.Intervals;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines;

/// <summary>Timelines and the time ranges (milliseconds of the devices' clock since 1970) to delete their activities or screenshots in.</summary>
public class DeleteInRangeDto
{
    public string[] TimelineKeys { get; set; }

    public Interval<long>[] Selections { get; set; }
}
