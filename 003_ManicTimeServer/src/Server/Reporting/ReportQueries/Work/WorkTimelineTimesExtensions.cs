using Oblatix.ManicTime.Shared.Intervals;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Server.Reporting.ReportQueries.Work;

public static class WorkTimelineTimesExtensions
{
    /// <summary>The times of several devices as one: their intervals joined, the earliest first and the latest last activity.</summary>
    public static WorkTimelineTimes JoinTimes(this WorkTimelineTimes[] times) =>
        new(times.Min(t => t.FirstActivityStartDate),
            times.Max(t => t.LastActivityEndDate),
            times.SelectMany(t => t.ActiveTimes).JoinIntervals(),
            times.All(t => t.TaggedTimes == null) ? null : times.SelectMany(t => t.TaggedTimes ?? Array.Empty<Interval<DateTimeSeconds>>()).JoinIntervals());
}
