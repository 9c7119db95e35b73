/*
 * Answers report questions that span timelines: a timeline's report state, the Reporting database
 * server, groups and group lists matched across timelines of one group type, and each timeline's
 * first and last activity time. Group lookups go through the activity reader for every timeline
 * whose schema maps to the requested group type. The other reads go straight to the entity report
 * database.
 */
using System.Runtime.CompilerServices;
using Oblatix.ManicTime.Shared.Databases;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport;

public class ActivityReportDatabase : IActivityReportDatabase
{
    private readonly DatabaseConnectionFactory _databaseConnectionFactory;
    private readonly ITimelineService _timelineService;
    private readonly IActivityReader _activityReader;

    public ActivityReportDatabase(EntityReportDatabase entityReportDatabase, DatabaseConnectionFactory databaseConnectionFactory, ITimelineService timelineService,
        IActivityReader activityReader)
    {
        EntityReportDatabase = entityReportDatabase;
        _databaseConnectionFactory = databaseConnectionFactory;
        _timelineService = timelineService;
        _activityReader = activityReader;
    }

    public EntityReportDatabase EntityReportDatabase { get; }

    public Task<EntityReport> GetReportAsync(string publishKey, CancellationToken cancellationToken = default) =>
        EntityReportDatabase.GetReportAsync(publishKey, cancellationToken);

    public Task<string> GetDatabaseServerAsync(CancellationToken cancellationToken) => _databaseConnectionFactory.GetServerAsync(DatabaseTypes.Reporting, cancellationToken);

    /// <summary>
    /// Keys match ignoring case. When several timelines have a group with the same key, only the
    /// first one met in timeline order is kept; for example, keys ["Work"] with "work" in two
    /// timelines give a single group.
    /// </summary>
    public async Task<ReportGroup[]> GetCommonGroupsAsync(ReportGroupType reportGroupType, string[] keys, CancellationToken cancellationToken) =>
        (await GetGroupsAsync(reportGroupType, cancellationToken).ConfigureAwait(false))
        .SelectMany(g => g.Groups.Values)
        .Where(g => keys.Contains(g.Key, StringComparer.OrdinalIgnoreCase))
        .DistinctBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
        .ToArray();

    /// <summary>
    /// A null prefix matches every list. Lists with the same name, ignoring case, are kept once.
    /// </summary>
    public async Task<ReportGroupList[]> GetCommonGroupListsAsync(ReportGroupType reportGroupType, string prefix, CancellationToken cancellationToken) =>
        (await GetGroupsAsync(reportGroupType, cancellationToken).ConfigureAwait(false))
        .SelectMany(g => g.GroupLists.Values)
        .Where(l => l.Name.StartsWith(prefix ?? "", StringComparison.OrdinalIgnoreCase))
        .DistinctBy(l => l.Name, StringComparer.OrdinalIgnoreCase)
        .ToArray();

    /// <summary>
    /// Publish keys whose timeline has no activity are skipped, so fewer summaries than keys may
    /// come back. The times are the tracked clock times.
    /// </summary>
    public async IAsyncEnumerable<TimelineActivitySummary> GetTimelineActivitySummaries(string[] publishKeys, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        foreach (var publishKey in publishKeys)
        {
            var (first, last) = await EntityReportDatabase.GetActivityBoundsAsync(publishKey, cancellationToken).ConfigureAwait(false);
            if (first != null && last != null)
                yield return new TimelineActivitySummary(publishKey, first.Value.DateTime, last.Value.DateTime);
        }
    }

    /// <summary>
    /// Timelines are read one after another, giving one groups-and-lists pair for each timeline
    /// with a matching group type.
    /// </summary>
    private async Task<List<(Dictionary<int, ReportGroup> Groups, Dictionary<int, ReportGroupList> GroupLists)>> GetGroupsAsync(ReportGroupType reportGroupType,
        CancellationToken cancellationToken)
    {
        var result = new List<(Dictionary<int, ReportGroup>, Dictionary<int, ReportGroupList>)>();
        foreach (var timeline in await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
        {
            if (ActivityReader.ActivityReader.GetReportGroupType(timeline.Schema) == reportGroupType)
                result.Add(await _activityReader.GetGroupsAsync(timeline, cancellationToken).ConfigureAwait(false));
        }
        return result;
    }
}
