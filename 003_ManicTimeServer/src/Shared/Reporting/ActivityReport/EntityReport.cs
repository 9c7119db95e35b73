namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport;

/// <summary>That a timeline has a report, and the change it is current with.</summary>
public record EntityReport(string PublishKey, RandomSequence LastChangeId);
