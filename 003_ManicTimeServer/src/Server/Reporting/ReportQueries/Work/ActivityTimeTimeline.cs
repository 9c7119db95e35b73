using Oblatix.ManicTime.Shared.Intervals;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Server.Reporting.ReportQueries.Work;

/// <summary>
/// A device's computer-usage timeline as the work-time reports read it: its active times, its owner's tags
/// (null when not read) and its first and last activity, in the device's local time.
/// </summary>
public record ActivityTimeTimeline(
    int OwnerId,
    string EnvironmentId,
    DateTimeSeconds? FirstActivityStart,
    DateTimeSeconds? LastActivityEnd,
    Interval<DateTimeSeconds>[] UsageActiveTimes,
    TaggedTime[] TaggedTimes);
