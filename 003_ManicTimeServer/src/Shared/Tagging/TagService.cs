using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Tags;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

namespace Oblatix.ManicTime.Shared.Tagging;

/// <summary>Edits of a tag timeline's tags and tag combinations, written to its change log. The caller holds the timeline's lock.</summary>
public class TagService
{
    private readonly ITimelineService _timelineService;
    private readonly EntityReportDatabase _reports;

    public TagService(ITimelineService timelineService, EntityReportDatabase reports)
    {
        _timelineService = timelineService;
        _reports = reports;
    }

    /// <summary>Deletes tag combinations and the activities tagged with them.</summary>
    public Task<Timeline> DeleteTagListsAsync(Timeline timeline, int[] ids, CancellationToken cancellationToken) =>
        EditAsync(timeline, content =>
        {
            foreach (var id in ids.Where(content.TagCombinations.ContainsKey))
                DeleteTagCombination(content, id);
        }, cancellationToken);

    /// <summary>Deletes tags: they leave their tag combinations; a combination left without tags goes with its activities.</summary>
    public Task<Timeline> DeleteTagsAsync(Timeline timeline, int[] ids, CancellationToken cancellationToken) =>
        EditAsync(timeline, content =>
        {
            foreach (var combinationId in content.TagCombinations.Keys.ToArray().Where(c => content.GetTagIds(c).Intersect(ids).Any()))
            {
                var tagIds = content.GetTagIds(combinationId).Except(ids).ToArray();
                if (tagIds.Length == 0)
                {
                    DeleteTagCombination(content, combinationId);
                    continue;
                }
                content.Update(content.TagCombinations, EntityTypes.GroupList, combinationId, new KeyValuePair<string, object>("groupIds", tagIds));
                RenameActivities(content, combinationId);
            }
            foreach (var id in ids.Where(content.Tags.ContainsKey))
                content.Delete(content.Tags, EntityTypes.Group, id);
        }, cancellationToken);

    /// <summary>
    /// Gives tag combinations the tags of their new names: their activities move to the combination of those tags
    /// (made when there is none) and take the new name.
    /// </summary>
    public Task<Timeline> RenameTagListsAsync(Timeline timeline, Tuple<int, string>[] renames, bool trim, bool undo, CancellationToken cancellationToken) =>
        EditAsync(timeline, content =>
        {
            foreach (var (id, newName) in renames.Where(r => content.TagCombinations.ContainsKey(r.Item1)).Select(r => (r.Item1, trim ? r.Item2.Trim() : r.Item2)))
            {
                var targetId = content.GetOrCreateTagCombination(newName);
                if (targetId == id)
                    continue;
                foreach (var activityId in ActivitiesOf(content, id))
                    content.Update(content.Activities, EntityTypes.Activity, activityId, new KeyValuePair<string, object>("groupListId", targetId), new("name", content.GetName(targetId)));
                content.Delete(content.TagCombinations, EntityTypes.GroupList, id);
            }
        }, cancellationToken);

    /// <summary>Renames tags; the activities of the combinations that hold them take the combinations' new names.</summary>
    public Task<Timeline> RenameTagsAsync(Timeline timeline, int[] ids, string newName, bool undo, CancellationToken cancellationToken) =>
        EditAsync(timeline, content =>
        {
            foreach (var id in ids.Where(content.Tags.ContainsKey))
                content.Update(content.Tags, EntityTypes.Group, id, new KeyValuePair<string, object>("name", newName.Trim()), new("key", newName.Trim()));
            foreach (var combinationId in content.TagCombinations.Keys.Where(c => content.GetTagIds(c).Intersect(ids).Any()).ToArray())
                RenameActivities(content, combinationId);
        }, cancellationToken);

    private async Task<Timeline> EditAsync(Timeline timeline, Action<TagTimelineContent> edit, CancellationToken cancellationToken)
    {
        var content = await TagTimelineContent.ReadAsync(timeline, _reports, cancellationToken).ConfigureAwait(false);
        edit(content);
        return content.Changes.Changes.Count == 0 ? timeline : (await _timelineService.AddChangesAsync(timeline, content.Changes.Changes, cancellationToken).ConfigureAwait(false)).Timeline;
    }

    private static void DeleteTagCombination(TagTimelineContent content, int id)
    {
        foreach (var activityId in ActivitiesOf(content, id))
            content.Delete(content.Activities, EntityTypes.Activity, activityId);
        content.Delete(content.TagCombinations, EntityTypes.GroupList, id);
    }

    private static void RenameActivities(TagTimelineContent content, int combinationId)
    {
        foreach (var activityId in ActivitiesOf(content, combinationId))
            content.Update(content.Activities, EntityTypes.Activity, activityId, new KeyValuePair<string, object>("name", content.GetName(combinationId)));
    }

    private static int[] ActivitiesOf(TagTimelineContent content, int combinationId) =>
        content.Activities.Where(a => a.Value.Get<int?>("groupListId") == combinationId).Select(a => a.Key).ToArray();
}
