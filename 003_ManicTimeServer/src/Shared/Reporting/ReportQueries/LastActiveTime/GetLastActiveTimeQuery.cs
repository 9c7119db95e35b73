using Oblatix.ManicTime.Shared.Reporting.CommonQueries;

namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries.LastActiveTime;

/// <summary>The first and last activity of the query's timelines, by group: all together, by team, or by user.</summary>
public record GetLastActiveTimeQuery(GroupByUnit GroupBy, CommonReportQuery Query);
