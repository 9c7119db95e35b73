namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport;

/// <summary>The store of the activity reports: the Reporting database.</summary>
public interface IActivityReportDatabase
{
    /// <summary>Its database server, e.g. "PostgreSql 16.4".</summary>
    Task<string> GetDatabaseServerAsync(CancellationToken cancellationToken);
}
