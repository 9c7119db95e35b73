using Oblatix.ManicTime.Shared.Reporting.CommonQueries;

namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries.LastActiveTime;

/// <summary>When each group of the report's timelines was first and last active, over all their time.</summary>
public record GetLastActiveTimeQuery(GroupByUnit GroupBy, CommonReportQuery ReportQuery);
