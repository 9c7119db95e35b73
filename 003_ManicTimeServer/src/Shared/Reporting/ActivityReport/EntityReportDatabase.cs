/*
 * Keeps per-timeline report rows in the Reporting database: Reports holds each publish key's last
 * applied change id, and ReportEntities holds one row per entity with its merged values as JSON
 * plus UTC start and end ticks. ApplyAsync folds changes into these rows inside one transaction,
 * the read methods parse them back, and DeleteAsync drops a timeline's rows. Each method that
 * touches the database opens its own connection.
 */
using Dapper;
using Oblatix.ManicTime.Shared.Databases;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport;

/// <summary>
/// The entities of each timeline as its change log leaves them, in the Reporting database: a change writes or
/// deletes its entity's row; an activity's row holds its UTC start and end in ticks for time ranges.
/// </summary>
public class EntityReportDatabase
{
    private readonly DatabaseConnectionFactory _connectionFactory;

    public EntityReportDatabase(DatabaseConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    /// <summary>
    /// Null means there is no Reports row for the key: nothing has been applied yet, or the report
    /// was deleted.
    /// </summary>
    public async Task<EntityReport> GetReportAsync(string publishKey, CancellationToken cancellationToken)
    {
        await using var connection = await _connectionFactory.OpenAsync(DatabaseTypes.Reporting, cancellationToken).ConfigureAwait(false);
        var lastChangeId = await connection.QuerySingleOrDefaultAsync<string>(new CommandDefinition("SELECT LastChangeId FROM Reports WHERE PublishKey = @PublishKey",
            new { PublishKey = publishKey }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        return lastChangeId == null ? null : new EntityReport(publishKey, RandomSequence.Parse(lastChangeId));
    }

    /// <summary>Applies stored changes, in order, to the report of <paramref name="publishKey"/>.</summary>
    public async Task ApplyAsync(string publishKey, IReadOnlyList<Change> changes, CancellationToken cancellationToken)
    {
        // An empty list returns before a connection is opened and leaves the last change id
        // unchanged, and changes[^1] below relies on there being at least one change.
        if (changes.Count == 0)
            return;
        await using var connection = await _connectionFactory.OpenAsync(DatabaseTypes.Reporting, cancellationToken).ConfigureAwait(false);
        // One transaction covers every change and the last change id. If a step fails, the
        // transaction is disposed without a commit and rolls back, so the report stays as it was.
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        foreach (var change in changes)
        {
            var key = new { PublishKey = publishKey, change.EntityType, change.EntityId };
            // The stored values are read first so a change can be merged onto them. The row is
            // then deleted and, unless the change is a delete, inserted again.
            var stored = await connection.QuerySingleOrDefaultAsync<string>(new CommandDefinition(
                "SELECT EntityValues FROM ReportEntities WHERE PublishKey = @PublishKey AND EntityType = @EntityType AND EntityId = @EntityId", key, transaction,
                cancellationToken: cancellationToken)).ConfigureAwait(false);
            await connection.ExecuteAsync(new CommandDefinition("DELETE FROM ReportEntities WHERE PublishKey = @PublishKey AND EntityType = @EntityType AND EntityId = @EntityId",
                key, transaction, cancellationToken: cancellationToken)).ConfigureAwait(false);
            if (change.IsDelete)
                continue;

            var values = stored == null ? change.Values : EntityValues.Parse(stored).Merge(change.Values);
            // Entities without an interval get NULL ticks, so a ranged query never matches them,
            // because SQL comparisons with NULL are not true.
            var interval = values.Get<ActivityTimeInterval>(ActivityTimeInterval.FieldName);
            await connection.ExecuteAsync(new CommandDefinition(
                "INSERT INTO ReportEntities (PublishKey, EntityType, EntityId, StartTicks, EndTicks, EntityValues) VALUES (@PublishKey, @EntityType, @EntityId, @StartTicks, @EndTicks, @EntityValues)",
                new { PublishKey = publishKey, change.EntityType, change.EntityId, StartTicks = interval?.Start.UtcTicks, EndTicks = interval?.End.UtcTicks, EntityValues = values.ToJson() },
                transaction, cancellationToken: cancellationToken)).ConfigureAwait(false);
        }

        // The Reports row is replaced rather than updated so that a first apply creates it. It
        // takes the last change's id, so the changes must be given in order.
        await connection.ExecuteAsync(new CommandDefinition("DELETE FROM Reports WHERE PublishKey = @PublishKey", new { PublishKey = publishKey }, transaction,
            cancellationToken: cancellationToken)).ConfigureAwait(false);
        await connection.ExecuteAsync(new CommandDefinition("INSERT INTO Reports (PublishKey, LastChangeId) VALUES (@PublishKey, @LastChangeId)",
            new { PublishKey = publishKey, LastChangeId = changes[^1].ChangeId.Format() }, transaction, cancellationToken: cancellationToken)).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The entities of a type of the timeline; for activities only those that overlap [from, to) when given.
    /// </summary>
    public async Task<(int EntityId, EntityValues Values)[]> GetEntitiesAsync(string publishKey, string entityType, DateTimeOffset? from, DateTimeOffset? to,
        CancellationToken cancellationToken)
    {
        await using var connection = await _connectionFactory.OpenAsync(DatabaseTypes.Reporting, cancellationToken).ConfigureAwait(false);
        // Only the bounds that are given add conditions, which keep rows overlapping [from, to) by
        // UTC ticks. Example: from 10:00Z to 11:00Z keeps 09:30–10:15, drops 09:00–10:00 because
        // its end is not after from, and drops 11:00–11:30 because its start is not before to.
        var rows = await connection.QueryAsync<(int EntityId, string EntityValues)>(new CommandDefinition(
            "SELECT EntityId, EntityValues FROM ReportEntities WHERE PublishKey = @PublishKey AND EntityType = @EntityType" +
            (from == null ? "" : " AND EndTicks > @FromTicks") + (to == null ? "" : " AND StartTicks < @ToTicks") + " ORDER BY StartTicks, EntityId",
            new { PublishKey = publishKey, EntityType = entityType, FromTicks = from?.UtcTicks, ToTicks = to?.UtcTicks }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        return rows.Select(r => (r.EntityId, EntityValues.Parse(r.EntityValues))).ToArray();
    }

    /// <summary>The start of the timeline's first activity and the end of its last, as they were tracked (null when it has none).</summary>
    public async Task<(DateTimeOffset? FirstStart, DateTimeOffset? LastEnd)> GetActivityBoundsAsync(string publishKey, CancellationToken cancellationToken)
    {
        await using var connection = await _connectionFactory.OpenAsync(DatabaseTypes.Reporting, cancellationToken).ConfigureAwait(false);
        // Returns the interval of the first activity row whose column equals the timeline's MIN or
        // MAX of that column. With no activities the aggregate is NULL, nothing matches, and the
        // result is null. Column and aggregate only ever receive the literals below.
        async Task<ActivityTimeInterval> GetAsync(string column, string aggregate) => (await connection.QueryAsync<string>(new CommandDefinition(
                $"SELECT EntityValues FROM ReportEntities WHERE PublishKey = @PublishKey AND EntityType = @EntityType AND {column} = " +
                $"(SELECT {aggregate}({column}) FROM ReportEntities WHERE PublishKey = @PublishKey AND EntityType = @EntityType)",
                new { PublishKey = publishKey, EntityType = EntityTypes.Activity }, cancellationToken: cancellationToken)).ConfigureAwait(false))
            .Select(v => EntityValues.Parse(v).Get<ActivityTimeInterval>(ActivityTimeInterval.FieldName)).FirstOrDefault();
        // The extremes are picked by UTC ticks but returned with the stored intervals' own
        // offsets, as tracked.
        var first = await GetAsync("StartTicks", "MIN").ConfigureAwait(false);
        var last = await GetAsync("EndTicks", "MAX").ConfigureAwait(false);
        return (first?.Start, last?.End);
    }

    /// <summary>
    /// Deletes the entities and then the Reports row, without a transaction. After that,
    /// GetReportAsync returns null for the key.
    /// </summary>
    public async Task DeleteAsync(string publishKey, CancellationToken cancellationToken)
    {
        await using var connection = await _connectionFactory.OpenAsync(DatabaseTypes.Reporting, cancellationToken).ConfigureAwait(false);
        await connection.ExecuteAsync(new CommandDefinition("DELETE FROM ReportEntities WHERE PublishKey = @PublishKey", new { PublishKey = publishKey },
            cancellationToken: cancellationToken)).ConfigureAwait(false);
        await connection.ExecuteAsync(new CommandDefinition("DELETE FROM Reports WHERE PublishKey = @PublishKey", new { PublishKey = publishKey },
            cancellationToken: cancellationToken)).ConfigureAwait(false);
    }
}
