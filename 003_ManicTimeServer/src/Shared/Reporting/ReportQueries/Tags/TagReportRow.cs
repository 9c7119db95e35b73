namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries.Tags;

/// <summary>A tag combination of a tag report.</summary>
public record TagReportRow(string Key);
