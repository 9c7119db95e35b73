namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>The store of the timelines: the Core database.</summary>
public interface ITimelineDatabase
{
    /// <summary>Its database server, e.g. "PostgreSql 16.4".</summary>
    Task<string> GetDatabaseServerAsync(CancellationToken cancellationToken);
}
