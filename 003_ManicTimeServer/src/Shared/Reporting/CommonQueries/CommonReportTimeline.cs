using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Shared.Reporting.CommonQueries;

/// <summary>A timeline a report reads, with its owner.</summary>
public record CommonReportTimeline(Timeline Timeline, ServerUser Owner)
{
    public string TimelineKey => Timeline.TimelineKey;
}
