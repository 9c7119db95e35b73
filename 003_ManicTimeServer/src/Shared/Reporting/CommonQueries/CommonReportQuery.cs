namespace Oblatix.ManicTime.Shared.Reporting.CommonQueries;

/// <summary>The timelines a report reads.</summary>
public record CommonReportQuery(CommonReportTimeline[] Timelines);
