/*
 * Writes, reads and deletes the rows of the TimelineChanges table, keyed by a timeline's publish
 * key and each change's sequence number. Only the sequence of a change id is stored. Reads rebuild
 * each Change with the log's random part given by the caller, so a row keeps its id only for the
 * log it was written under.
 */
using Dapper;
using Oblatix.ManicTime.Shared.Databases;

namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

/// <summary>The change logs, in the Core database's TimelineChanges table.</summary>
public class ChangeLogDatabase
{
    private readonly DatabaseConnectionFactory _connectionFactory;

    public ChangeLogDatabase(DatabaseConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    public async Task AddAsync(string publishKey, IEnumerable<Change> changes, CancellationToken cancellationToken)
    {
        await using var connection = await _connectionFactory.OpenAsync(DatabaseTypes.Core, cancellationToken).ConfigureAwait(false);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        // Dapper runs the insert once for each element of the projected sequence. A delete's null
        // Values is stored as a null EntityValues column, and GetAsync reads that back as null
        // values, so IsDelete survives the round trip.
        await connection.ExecuteAsync(new CommandDefinition(
            "INSERT INTO TimelineChanges (PublishKey, Sequence, EntityType, EntityId, EntityValues) VALUES (@PublishKey, @Sequence, @EntityType, @EntityId, @EntityValues)",
            changes.Select(c => new { PublishKey = publishKey, c.ChangeId.Sequence, c.EntityType, c.EntityId, EntityValues = c.Values?.ToJson() }),
            transaction, cancellationToken: cancellationToken)).ConfigureAwait(false);
        // Disposing an uncommitted transaction rolls it back, so if any insert fails, none of the
        // batch is stored.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The changes after <paramref name="afterSequence"/>, in order; their ids take the log's random part.</summary>
    public async Task<Change[]> GetAsync(string publishKey, ulong changeLogRandom, long afterSequence, CancellationToken cancellationToken)
    {
        await using var connection = await _connectionFactory.OpenAsync(DatabaseTypes.Core, cancellationToken).ConfigureAwait(false);
        // Ordering by Sequence returns the changes in the order their ids were given. Only rows
        // strictly after afterSequence are read.
        var rows = await connection.QueryAsync<(long Sequence, string EntityType, int EntityId, string EntityValues)>(new CommandDefinition(
            "SELECT Sequence, EntityType, EntityId, EntityValues FROM TimelineChanges WHERE PublishKey = @PublishKey AND Sequence > @AfterSequence ORDER BY Sequence",
            new { PublishKey = publishKey, AfterSequence = afterSequence }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        return rows.Select(r => new Change(r.EntityType, r.EntityId, EntityValues.Parse(r.EntityValues)) { ChangeId = new RandomSequence(changeLogRandom, r.Sequence) }).ToArray();
    }

    public async Task DeleteAsync(string publishKey, CancellationToken cancellationToken)
    {
        await using var connection = await _connectionFactory.OpenAsync(DatabaseTypes.Core, cancellationToken).ConfigureAwait(false);
        // Removes every change stored under the publish key in one statement. TimelineService
        // calls it when a timeline is deleted.
        await connection.ExecuteAsync(new CommandDefinition("DELETE FROM TimelineChanges WHERE PublishKey = @PublishKey", new { PublishKey = publishKey }, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }
}
