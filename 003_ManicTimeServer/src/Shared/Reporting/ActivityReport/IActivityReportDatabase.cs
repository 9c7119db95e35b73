namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport;

/// <summary>The activity report data of the timelines.</summary>
public interface IActivityReportDatabase
{
    EntityReportDatabase EntityReportDatabase { get; }
}
