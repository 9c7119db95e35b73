/*
 * Holds first-activity and last-activity dates, plus the active and tagged time intervals.
 */
using Oblatix.ManicTime.Shared.Intervals;
using Oblatix.ManicTime.Shared.Time;
namespace Oblatix.ManicTime.Server.Reporting.ReportQueries.Work;

public record WorkTimelineTimes(
	DateOnly FirstActivityStartDate,
	DateOnly LastActivityEndDate,
	Interval<DateTimeSeconds>[] ActiveTimes,
	Interval<DateTimeSeconds>[] TaggedTimes
);
