/*
 * Turns a timeline's stored report entities into report activities, groups and group lists.
 * GetAsync and GetBatchAsync pick timelines by key and run GetTimelineActivitiesAsync on each,
 * which reads the timeline's groups through GetGroupsAsync and then its activities in a time
 * range. GetUpdatesAsync reads a timeline's changes since a given change, keeps each entity's last
 * one, and reloads only the touched entities. Everything is read fresh from EntityReportDatabase
 * on each call, and nothing is kept between calls.
 */
using System.Runtime.CompilerServices;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;

/// <summary>
/// Reads activities from the report of their timelines, with their groups and group lists. A query's times are the
/// local clock times of the devices that tracked the activities.
/// </summary>
public class ActivityReader : IActivityReader
{
    // a local time is at most 14 hours from UTC
    private static readonly TimeSpan LocalTimeMargin = TimeSpan.FromHours(14);

    private readonly ITimelineService _timelineService;
    private readonly EntityReportDatabase _entityReportDatabase;

    public ActivityReader(ITimelineService timelineService, EntityReportDatabase entityReportDatabase)
    {
        _timelineService = timelineService;
        _entityReportDatabase = entityReportDatabase;
    }

    /// <summary>
    /// Only GetActivitiesQuery.General is handled, and the cast throws InvalidCastException for any
    /// other query. Timelines come in the timeline service's order rather than in TimelineKeys
    /// order, and a repeated key doesn't repeat a timeline. Each timeline's activities are fully
    /// loaded before the first of them is yielded.
    /// </summary>
    public async IAsyncEnumerable<ActivityReportActivity> GetAsync(GetActivitiesQuery query, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var general = (GetActivitiesQuery.General)query;
        var timelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
        foreach (var timeline in timelines.Where(t => general.TimelineKeys.Contains(t.TimelineKey)))
        {
            foreach (var activity in await GetTimelineActivitiesAsync(timeline, general.From, general.To, cancellationToken).ConfigureAwait(false))
                yield return activity;
        }
    }

    /// <summary>
    /// Activity ids become dictionary keys, so they must be unique across the query's timelines,
    /// since ToDictionary throws on a repeated id. Groups are the activities' own groups plus every
    /// group of their lists, each id once, and lists are kept once per id.
    /// </summary>
    public async Task<ActivityBatch> GetBatchAsync(GetActivitiesQuery query, CancellationToken cancellationToken)
    {
        var activities = await GetAsync(query, cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false);
        var groupLists = activities.Where(a => a.GroupList != null).Select(a => a.GroupList).DistinctBy(l => l.GroupListId).ToArray();
        return new ActivityBatch
        {
            Query = query,
            Activities = activities.ToDictionary(a => a.ActivityId),
            Groups = activities.Where(a => a.Group != null).Select(a => a.Group).Concat(groupLists.SelectMany(l => l.Groups))
                .DistinctBy(g => g.GroupId).ToDictionary(g => g.GroupId),
            GroupLists = groupLists.ToDictionary(l => l.GroupListId)
        };
    }

    /// <summary>The groups and the group lists of the timeline's report, by their ids.</summary>
    public async Task<(Dictionary<int, ReportGroup> Groups, Dictionary<int, ReportGroupList> GroupLists)> GetGroupsAsync(Timeline timeline, CancellationToken cancellationToken)
    {
        // All of the timeline's groups and lists are read with no time range. Each group carries
        // the timeline's group type and key, and a group with no stored key uses its name as its
        // key.
        var groupType = GetReportGroupType(timeline.Schema);
        var groups = (await _entityReportDatabase.GetEntitiesAsync(timeline.PublishKey, EntityTypes.Group, null, null, cancellationToken).ConfigureAwait(false))
            .ToDictionary(g => g.EntityId, g => new ReportGroup
            {
                GroupId = g.EntityId,
                Name = g.Values.Get<string>("name"),
                Key = g.Values.Get<string>("key") ?? g.Values.Get<string>("name"),
                Color = g.Values.Get<string>("color"),
                SkipColor = g.Values.Get<bool>("skipColor"),
                Icon16 = g.Values.Get<string>("icon16"),
                FolderId = g.Values.Get<int?>("folderId"),
                ReportGroupType = (byte)groupType,
                TimelineKey = timeline.TimelineKey
            });
        var groupLists = (await _entityReportDatabase.GetEntitiesAsync(timeline.PublishKey, EntityTypes.GroupList, null, null, cancellationToken).ConfigureAwait(false))
            .ToDictionary(l => l.EntityId, l =>
            {
                // Ids in groupIds with no matching group are dropped, and Key and Name join the
                // remaining groups in groupIds order. Example: groupIds [3, 7, 9], with 7 missing
                // and groups 3 and 9 named A and B, give Name "A, B".
                var listGroups = (l.Values.Get<int[]>("groupIds") ?? Array.Empty<int>()).Where(groups.ContainsKey).Select(id => groups[id]).ToArray();
                return new ReportGroupList
                {
                    GroupListId = l.EntityId,
                    Key = string.Join(", ", listGroups.Select(g => g.Key)),
                    Name = string.Join(", ", listGroups.Select(g => g.Name)),
                    Color = l.Values.Get<string>("color"),
                    ReportGroupType = (byte)groupType,
                    Groups = listGroups
                };
            });
        return (groups, groupLists);
    }

    /// <summary>The activities, groups and group lists the timeline's changes after the query's last change created, changed or deleted.</summary>
    public async Task<ActivityUpdateResult> GetUpdatesAsync(GetUpdatesQuery query, GetUpdatesOptions options, CancellationToken cancellationToken)
    {
        var timeline = await _timelineService.GetTimelineAsync(query.TimelineKey, cancellationToken).ConfigureAwait(false);
        var current = query.CurrentChange;
        // When CurrentChange is given, changes from its own log (same Random) beyond its Sequence
        // are dropped, while changes from other logs pass. Example: CurrentChange (R, 10) keeps
        // (R, 9), drops (R, 12) and keeps (S, 50). Only each entity's last change in returned
        // order counts, so an entity created and then deleted shows only as deleted.
        var changes = (await _timelineService.GetChangesAsync(timeline, query.LastChange, cancellationToken).ConfigureAwait(false))
            .Where(c => current == null || c.ChangeId.Random != current.Value.Random || c.ChangeId.Sequence <= current.Value.Sequence)
            .GroupBy(c => (c.EntityType, c.EntityId))
            .Select(c => c.Last())
            .ToArray();
        HashSet<int> Changed(string entityType) => changes.Where(c => c.EntityType == entityType && !c.IsDelete).Select(c => c.EntityId).ToHashSet();

        var (groups, groupLists) = await GetGroupsAsync(timeline, cancellationToken).ConfigureAwait(false);
        var activityIds = Changed(EntityTypes.Activity);
        // With OnlyInRange, a changed activity outside From/To is missing from both the updated
        // and the deleted results. Without it, the whole timeline is read and then cut down to the
        // changed ids.
        var activities = (await GetTimelineActivitiesAsync(timeline, query.OnlyInRange ? query.From : null, query.OnlyInRange ? query.To : null, cancellationToken)
                .ConfigureAwait(false))
            .Where(a => activityIds.Contains(a.ActivityId))
            .ToDictionary(a => a.ActivityId);
        var groupIds = Changed(EntityTypes.Group);
        var groupListIds = Changed(EntityTypes.GroupList);
        // Lists reached through activities are added before the last step, so the groups of those
        // lists are included as well as the groups of changed lists.
        if (options.IncludeRelatedGroups)
        {
            groupIds.UnionWith(activities.Values.Where(a => a.GroupId != null).Select(a => a.GroupId.Value));
            groupListIds.UnionWith(activities.Values.Where(a => a.GroupListId != null).Select(a => a.GroupListId.Value));
            groupIds.UnionWith(groupListIds.Where(groupLists.ContainsKey).SelectMany(id => groupLists[id].GroupIds));
        }

        // Groups and lists are taken from the timeline's current state, so a gathered id with no
        // current entity is simply absent. Deleted groups and deleted lists both go into
        // DeletedGroupIds.
        return new ActivityUpdateResult
        {
            CreatedOrUpdatedActivities = activities,
            CreatedOrUpdatedGroups = groups.Where(g => groupIds.Contains(g.Key)).ToDictionary(g => g.Key, g => g.Value),
            CreatedOrUpdatedGroupLists = groupLists.Where(l => groupListIds.Contains(l.Key)).ToDictionary(l => l.Key, l => l.Value),
            DeletedActivityIds = changes.Where(c => c.IsDelete && c.EntityType == EntityTypes.Activity).Select(c => c.EntityId).ToArray(),
            DeletedGroupIds = changes.Where(c => c.IsDelete && c.EntityType is EntityTypes.Group or EntityTypes.GroupList).Select(c => c.EntityId).ToArray()
        };
    }

    /// <summary>
    /// The query times are device-local clock times, but the database compares UTC ticks. Their
    /// ticks are therefore taken as UTC and widened by LocalTimeMargin each way, and the exact cut
    /// then uses each activity's own clock time. Example: from 09:00 queries from 19:00 UTC the day
    /// before, and an activity ending 08:30+02:00 passes the database filter but is dropped.
    /// </summary>
    private async Task<ActivityReportActivity[]> GetTimelineActivitiesAsync(Timeline timeline, DateTime? from, DateTime? to, CancellationToken cancellationToken)
    {
        var (groups, groupLists) = await GetGroupsAsync(timeline, cancellationToken).ConfigureAwait(false);

        var activities = await _entityReportDatabase.GetEntitiesAsync(timeline.PublishKey, EntityTypes.Activity,
            from == null ? null : new DateTimeOffset(from.Value.Ticks, TimeSpan.Zero) - LocalTimeMargin,
            to == null ? null : new DateTimeOffset(to.Value.Ticks, TimeSpan.Zero) + LocalTimeMargin, cancellationToken).ConfigureAwait(false);
        return activities.Select(a =>
            {
                var interval = a.Values.Get<ActivityTimeInterval>(ActivityTimeInterval.FieldName);
                var groupId = a.Values.Get<int?>("groupId");
                var groupListId = a.Values.Get<int?>("groupListId");
                // A group or list id with no such entity in the timeline gives a null Group or
                // GroupList, while the id itself is kept.
                var group = groupId == null ? null : groups.GetValueOrDefault(groupId.Value);
                var groupList = groupListId == null ? null : groupLists.GetValueOrDefault(groupListId.Value);
                // Name falls back to the list's name and then to the group's name. IsActive is
                // true when it isn't stored.
                return new ActivityReportActivity
                {
                    ActivityId = a.EntityId,
                    Timeline = timeline,
                    Name = a.Values.Get<string>("name") ?? groupList?.Name ?? group?.Name,
                    GroupId = groupId,
                    Group = group,
                    GroupListId = groupListId,
                    GroupList = groupList,
                    StartTime = interval.Start,
                    EndTime = interval.End,
                    IsActive = a.Values.Get<bool?>("isActive") ?? true,
                    Values = a.Values
                };
            })
            .Where(a => (from == null || a.EndTime.DateTime > from) && (to == null || a.StartTime.DateTime < to))
            .ToArray();
    }

    /// <summary>The order in which activities are enumerated.</summary>
    public record EnumerateActivitiesOrder(EnumerateActivitiesOrderField Field, EnumerateActivitiesOrderDirection Direction);

    public enum EnumerateActivitiesOrderField
    {
        EndTime
    }

    public enum EnumerateActivitiesOrderDirection
    {
        Ascending,
        Descending
    }

    /// <summary>
    /// The tests run in order and the first match wins, so a schema inheriting several of these
    /// types gets the earliest one. A group-list schema gives Tag, and anything else gives Generic.
    /// </summary>
    public static ReportGroupType GetReportGroupType(ChangeLogSchema schema) => schema.Type.IsOrInherits(ChangeLogSchemas.Application.Type.Name) ? ReportGroupType.Application
        : schema.Type.IsOrInherits(ChangeLogSchemas.Document.Type.Name) ? ReportGroupType.Document
        : schema.Type.IsOrInherits(ChangeLogSchemas.ComputerUsage.Type.Name) ? ReportGroupType.ComputerUsage
        : schema.Type.IsOrInherits(ChangeLogSchemas.GroupList.Type.Name) ? ReportGroupType.Tag
        : ReportGroupType.Generic;
}
