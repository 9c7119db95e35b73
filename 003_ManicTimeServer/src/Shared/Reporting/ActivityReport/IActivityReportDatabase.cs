namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport;

/// <summary>The activity report data of the timelines: the Reporting database.</summary>
public interface IActivityReportDatabase
{
    EntityReportDatabase EntityReportDatabase { get; }

    /// <summary>Its database server, e.g. "PostgreSql 16.4".</summary>
    Task<string> GetDatabaseServerAsync(CancellationToken cancellationToken);
}
