using Oblatix.ManicTime.Shared.Reporting.CommonQueries;

namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries.ActiveTime;

/// <summary>
/// The active time of the report's timelines on the days from <see cref="From"/> to <see cref="To"/>, only on the days of
/// the week and between the hours of the day ([from, to]) given, when given; by group.
/// </summary>
public record GetActiveTimeQuery(Date From, Date To, DayOfWeek[] DaysOfWeek, int[] HoursOfDay, GroupByUnit GroupBy, CommonReportQuery ReportQuery);
