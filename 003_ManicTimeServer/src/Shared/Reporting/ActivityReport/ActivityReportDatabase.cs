using Oblatix.ManicTime.Shared.Databases;

namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport;

public class ActivityReportDatabase : IActivityReportDatabase
{
    private readonly DatabaseConnectionFactory _databaseConnectionFactory;

    public ActivityReportDatabase(DatabaseConnectionFactory databaseConnectionFactory)
    {
        _databaseConnectionFactory = databaseConnectionFactory;
    }

    public Task<string> GetDatabaseServerAsync(CancellationToken cancellationToken) => _databaseConnectionFactory.GetServerAsync(DatabaseTypes.Reporting, cancellationToken);
}
