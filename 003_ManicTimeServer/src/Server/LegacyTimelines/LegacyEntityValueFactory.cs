/*
 * Builds change log entity values for legacy folders, groups, group lists and activities from
 * their resources. Text data values come from LegacyEntityTextDataHelper. References to folders,
 * groups and group lists are turned into entity ids through the supplied dictionaries of changes.
 */
using System.Linq;
using Oblatix.ManicTime.Server.Resources;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

namespace Oblatix.ManicTime.Server.LegacyTimelines;

public static class LegacyEntityValueFactory
{
    public static EntityValues CreateFolder(FolderResource folder) =>
        EntityValues.CreateNonNullValues(new[]
        {
            new KeyValuePair<string, object?>("name", folder.DisplayName),
            new("color", folder.Color),
            new("key", folder.DisplayKey)
        });

    public static EntityValues CreateGroup(GroupResource group, Dictionary<string, Change> folders)
    {
        var textDataValues = LegacyEntityTextDataHelper.GetValuesFromTextData(group.TextData).ToArray();
        // The display name is added only when the text data has no name pair or every name pair is
        // null, so a name from text data takes precedence.
        if (textDataValues.All(a => a.Key != "name" || a.Value == null))
            textDataValues = textDataValues.Append(new KeyValuePair<string, object?>("name", group.DisplayName)).ToArray();

        // A non-null FolderId missing from the folders dictionary makes the indexer throw
        // KeyNotFoundException; group ids in CreateGroupList and CreateActivity behave the same
        // way.
        return EntityValues.CreateNonNullValues(textDataValues
            .Append(new("color", group.Color))
            .Append(new("skipColor", group.SkipColor))
            .Append(new("icon16", group.Icon16))
            .Append(new("icon32", group.Icon32))
            .Append(new("folderId", group.FolderId == null ? null : folders[group.FolderId].EntityId))
            .Append(new("key", group.DisplayKey)).ToArray());
    }
    
    public static EntityValues CreateGroupList(GroupListResource groupList, Dictionary<string, Change> groups) =>
        EntityValues.CreateNonNullValues(new[]
        {
            new KeyValuePair<string, object?>("color", groupList.Color),
            new("groupIds", groupList.GroupIds.Select(a => groups[a].EntityId).ToArray())
        });
    
    public static EntityValues? CreateActivity(
        ActivityResource activity,
        bool setName,
        Dictionary<string, Change> groups,
        Dictionary<string, Change> groupLists)
    {
        // An activity whose start and end do not form a valid interval by CreateValidOrNull yields
        // null instead of values.
        var timeInterval = ActivityTimeInterval.CreateValidOrNull(activity.StartTime, activity.EndTime);
        if (timeInterval == null)
            return null;
        
        // When setName is false, the name pair carries null instead of the display name.
        return EntityValues.CreateNonNullValues(LegacyEntityTextDataHelper.GetValuesFromTextData(activity.TextData)
            .Append(new("name", setName ? activity.DisplayName : null))
            .Append(new("groupId", activity.GroupId == null ? null : groups[activity.GroupId].EntityId))
            .Append(new("groupListId", activity.GroupListId == null ? null : groupLists[activity.GroupListId].EntityId))
            .Append(new("isActive", activity.IsActive))
            .Append(timeInterval.CreateFieldValue()).ToArray());
    }
}
