using Oblatix.ManicTime.Shared.Reporting.CommonQueries;

namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries.Tags;

/// <summary>
/// The tag combinations of the query's tag timelines from one day through another: on the days of the week and from
/// the first to the second hour of <see cref="HoursOfDay"/>, of the combinations holding all <see cref="Tags"/> and
/// whose name contains <see cref="Search"/> (each: all when null).
/// </summary>
public record GetTagsQuery(Date From, Date To, DayOfWeek[] DaysOfWeek, int[] HoursOfDay, string[] Tags, TagReportTotalBy TotalBy, string Search, CommonReportQuery Query);
