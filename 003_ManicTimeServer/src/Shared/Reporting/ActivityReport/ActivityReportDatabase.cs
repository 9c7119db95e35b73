using Oblatix.ManicTime.Shared.Databases;

namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport;

public class ActivityReportDatabase : IActivityReportDatabase
{
    private readonly DatabaseConnectionFactory _databaseConnectionFactory;

    public ActivityReportDatabase(EntityReportDatabase entityReportDatabase, DatabaseConnectionFactory databaseConnectionFactory)
    {
        EntityReportDatabase = entityReportDatabase;
        _databaseConnectionFactory = databaseConnectionFactory;
    }

    public EntityReportDatabase EntityReportDatabase { get; }

    public Task<string> GetDatabaseServerAsync(CancellationToken cancellationToken) => _databaseConnectionFactory.GetServerAsync(DatabaseTypes.Reporting, cancellationToken);
}
