namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries.Tags;

/// <summary>
/// A tag report: its tag combinations, the most time first, and for each its seconds: the total, then those of each
/// period (<see cref="PeriodStarts"/>).
/// </summary>
public record TagReportResult(TagReportRow[] Rows, DateOnly[] PeriodStarts, long[][] TotalSeconds);
