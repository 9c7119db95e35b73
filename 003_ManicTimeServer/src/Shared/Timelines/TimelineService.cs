/*
 * Keeps Timeline documents in step with their other stores. Creating saves the environment first,
 * then the document, then any initial changes. Deleting removes the document, then the change rows
 * and report data under its publish key. Adding changes gives them consecutive ids, records the
 * new last ids on the document, then writes the rows and applies them to the reports.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.SystemInformation;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>
/// The timelines, as "Timeline" documents keyed by timeline key (their single-instance key unique), with their
/// environments, their change logs in the Core database and their reports in the Reporting database.
/// </summary>
public class TimelineService : ITimelineService, IDocumentDatabase
{
    private readonly DocumentDatabase _documentDatabase;
    private readonly GlobalAppSettings _appSettings;
    private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
    private readonly ChangeLogDatabase _changeLogDatabase;
    private readonly EntityReportDatabase _entityReportDatabase;

    public TimelineService(DocumentDatabase documentDatabase, GlobalAppSettings appSettings, TimelineEnvironmentDatabase timelineEnvironmentDatabase, ChangeLogDatabase changeLogDatabase,
        EntityReportDatabase entityReportDatabase)
    {
        _documentDatabase = documentDatabase;
        _appSettings = appSettings;
        _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
        _changeLogDatabase = changeLogDatabase;
        _entityReportDatabase = entityReportDatabase;
    }

    public Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken) => _documentDatabase.GetAsync<Timeline>(DocumentQuery.All, cancellationToken);

    public async Task<Timeline> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken = default) =>
        (await _documentDatabase.GetAsync<Timeline>(DocumentQuery.All.WithIds(timelineKey), cancellationToken).ConfigureAwait(false)).SingleOrDefault();

    public async Task<Timeline> CreateTimelineAsync(CreateTimeline createTimeline, CancellationToken cancellationToken = default)
    {
        // A missing environment is refused before anything is stored.
        var environment = createTimeline.Environment ?? throw new ArgumentException("A timeline needs an environment.", nameof(createTimeline));
        // the server's own environment holds every user's server timelines and belongs to nobody
        var isServerEnvironment = environment.EnvironmentId == _appSettings.GetSnapshot().GetEnvironmentEnvironmentId();
        // Saving the environment first means one that belongs to another user throws before a
        // timeline document exists. The server's environment is saved with owner 0.
        await _timelineEnvironmentDatabase.SaveAsync(environment, isServerEnvironment ? 0 : createTimeline.OwnerId, cancellationToken).ConfigureAwait(false);

        // Each timeline starts with a fresh 32-hex-digit publish key, and a public log starts at a
        // new random id with LastEntityId 0. Each legacy id is keyed by its entity's type, found
        // among the changes, so every legacy entity id must appear in Changes. For example, {3:
        // "12"} with a group change of id 3 maps "group:12" to 3.
        var timeline = await _documentDatabase.CreateAsync(new Timeline
        {
            TimelineKey = createTimeline.TimelineKey,
            PublishKey = Guid.NewGuid().ToString("N"),
            OwnerId = createTimeline.OwnerId,
            EnvironmentId = environment.EnvironmentId,
            DisplayName = createTimeline.Name,
            Schema = createTimeline.Schema,
            PublicChangeLog = createTimeline.HasPublicChangeLog ? new TimelineChangeLog { LastChangeId = RandomSequence.New() } : null,
            Source = createTimeline.Source,
            SingleInstanceKey = createTimeline.SingleInstanceKey,
            JsonConfiguration = createTimeline.JsonConfiguration,
            Properties = createTimeline.Properties.ToDictionary(p => p.Name),
            UpdateState = createTimeline.UpdateState,
            LegacyEntityIds = createTimeline.LegacyIds.ToDictionary(i => LegacyEntityKey(createTimeline.Changes.First(c => c.EntityId == i.Key).EntityType, i.Value), i => i.Key),
            LastUpdate = new TimelineUpdate(DateTime.UtcNow),
            CreatedFromEnvironment = createTimeline.CreatedFromEnvironment
        }, cancellationToken).ConfigureAwait(false);
        ApplicationLog.WriteInfo($"Timeline {timeline.TimelineKey} ({timeline.Schema.Type.Name}) created for user {timeline.OwnerId}.");

        // Initial changes go through AddChangesAsync, which updates the just-created document
        // again. With no changes, the created document is returned as is.
        return createTimeline.Changes.Length == 0 ? timeline : (await AddChangesAsync(timeline, createTimeline.Changes, cancellationToken).ConfigureAwait(false)).Timeline;
    }

    public async Task DeleteTimelineAsync(string timelineKey, string reason, SystemEnvironment environment, CancellationToken cancellationToken = default)
    {
        var timeline = await GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
        // An unknown key returns quietly, so a second delete of the same timeline does nothing.
        if (timeline == null)
            return;
        // The publish key comes from the document read above, so the change rows and reports can
        // still be found after the document is gone.
        await _documentDatabase.DeleteAsync<Timeline>(DocumentQuery.All.WithIds(timelineKey), cancellationToken).ConfigureAwait(false);
        await _changeLogDatabase.DeleteAsync(timeline.PublishKey, cancellationToken).ConfigureAwait(false);
        await _entityReportDatabase.DeleteAsync(timeline.PublishKey, cancellationToken).ConfigureAwait(false);
        ApplicationLog.WriteInfo($"Timeline {timelineKey} deleted ({reason}{(environment == null ? "" : ", from " + environment.DeviceName)}).");
    }

    public async Task<(Timeline Timeline, Change[] Changes)> AddChangesAsync(Timeline timeline, IReadOnlyList<Change> changes, CancellationToken cancellationToken = default)
    {
        // Only timelines with a public change log can take changes.
        var changeLog = timeline.PublicChangeLog ?? throw new InvalidOperationException($"Timeline {timeline.TimelineKey} has no change log.");
        var changeId = changeLog.LastChangeId;
        // The assignment inside the lambda carries changeId from element to element. ToArray runs
        // it exactly once, leaving the last given id in changeId; enumerating again would advance
        // the ids further.
        var stored = changes.Select(c => c with { ChangeId = changeId = changeId.Next() }).ToArray();

        // Appending the old LastEntityId keeps Max from failing on an empty batch and never lowers
        // the count. For example, with old 7 and change ids 3 and 9, the result is 9. An empty
        // batch leaves both values unchanged.
        timeline.PublicChangeLog = new TimelineChangeLog
        {
            LastChangeId = changeId,
            LastEntityId = stored.Select(c => c.EntityId).Append(changeLog.LastEntityId).Max()
        };
        timeline.LastUpdate = new TimelineUpdate(DateTime.UtcNow);
        // The document is written before the change rows, and the returned copy carries the
        // timestamp of this write.
        var updated = await _documentDatabase.UpdateAsync(timeline, cancellationToken).ConfigureAwait(false);
        await _changeLogDatabase.AddAsync(timeline.PublishKey, stored, cancellationToken).ConfigureAwait(false);
        await _entityReportDatabase.ApplyAsync(timeline.PublishKey, stored, cancellationToken).ConfigureAwait(false);
        return (updated, stored);
    }

    public Task<Change[]> GetChangesAsync(Timeline timeline, RandomSequence? afterChangeId, CancellationToken cancellationToken = default)
    {
        var changeLog = timeline.PublicChangeLog ?? throw new InvalidOperationException($"Timeline {timeline.TimelineKey} has no change log.");
        // A null id, or one whose random part differs from this log's, gives sequence 0 and so
        // reads the whole log. For example, (R, 5) against a log with random R reads from sequence
        // 6 on.
        var afterSequence = afterChangeId?.Random == changeLog.LastChangeId.Random ? afterChangeId.Value.Sequence : 0;
        return _changeLogDatabase.GetAsync(timeline.PublishKey, changeLog.LastChangeId.Random, afterSequence, cancellationToken);
    }

    /// <summary>
    /// Writes the whole document as given, its Timestamp included.
    /// </summary>
    public Task<Timeline> UpdateTimelineAsync(Timeline timeline, CancellationToken cancellationToken = default) => _documentDatabase.UpdateAsync(timeline, cancellationToken);

    /// <summary>The key of a device's id of an entity in <see cref="Timeline.LegacyEntityIds"/>.</summary>
    public static string LegacyEntityKey(string entityType, string legacyId) => entityType + ":" + legacyId;

    /// <summary>
    /// The document id is the timeline key and the owner is OwnerId as text. Each write's timestamp
    /// is the current one parsed as a RandomSequence and advanced once.
    /// </summary>
    public void Configure()
    {
        _documentDatabase.Configure(DocumentConfiguration.Create<Timeline>()
            .SetDocumentType("Timeline")
            .SetComputedId(t => t.TimelineKey)
            .SetComputedOwner(t => t.OwnerId.ToString())
            .SetComputedKey(t => t.SingleInstanceKey)
            .SetComputedTimestamp(t => t.Timestamp, t => RandomSequence.Parse(t).Next().Format())
            .SetUpdateDocumentMetadata((t, metadata) =>
            {
                // The stored timestamp is copied back onto the returned Timeline, so the next
                // update sends the current one.
                t.Timestamp = metadata.Timestamp;
                return t;
            }));
    }
}
