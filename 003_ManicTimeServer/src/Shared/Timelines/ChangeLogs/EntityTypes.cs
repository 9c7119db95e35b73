/*
 * The entity type strings a Change carries and TimelineChanges stores; All gathers the four in one
 * array.
 */
namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

/// <summary>The entities of a change log.</summary>
public static class EntityTypes
{
    public const string Folder = "folder";
    public const string Group = "group";
    public const string GroupList = "groupList";
    public const string Activity = "activity";

    public static readonly string[] All = { Folder, Group, GroupList, Activity };
}
