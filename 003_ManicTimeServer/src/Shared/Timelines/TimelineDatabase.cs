/*
 * Reports which server hosts the Core database by asking the connection factory. It keeps no state
 * of its own beyond that factory.
 */
using Oblatix.ManicTime.Shared.Databases;

namespace Oblatix.ManicTime.Shared.Timelines;

public class TimelineDatabase : ITimelineDatabase
{
    private readonly DatabaseConnectionFactory _databaseConnectionFactory;

    public TimelineDatabase(DatabaseConnectionFactory databaseConnectionFactory)
    {
        _databaseConnectionFactory = databaseConnectionFactory;
    }

    public Task<string> GetDatabaseServerAsync(CancellationToken cancellationToken) => _databaseConnectionFactory.GetServerAsync(DatabaseTypes.Core, cancellationToken);
}
