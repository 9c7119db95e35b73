/*
 * Parameters for a group day-work report: a date range, a timeline filter predicate, a grouping
 * unit, the included weekdays and an optional hours-of-day window.
 */
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Server.Reporting.ReportQueries.GroupWork;

public record GroupDayWorkSummaryQuery(
    DateOnly From,
    DateOnly To,
    Func<Timeline, bool> TimelineFilter,
    GroupByUnit GroupBy,
    IReadOnlySet<DayOfWeek> DaysOfWeek,
    TimeOnlyHoursInterval HoursOfDay = null);
