namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

/// <summary>
/// The built-in schemas. Group timelines hold folders, groups and activities of one group each (applications,
/// documents, computer usage); group list timelines also hold group lists, and an activity has a list of groups
/// (tags: a group list is a tag combination, a group a tag).
/// </summary>
public static class ChangeLogSchemas
{
    public static readonly ChangeLogSchema Group = new(new ChangeLogSchemaType("ManicTime/Generic/Group", null), "1.0.0.0");

    public static readonly ChangeLogSchema GroupList = new(new ChangeLogSchemaType("ManicTime/Generic/GroupList", null), "1.0.0.0");

    public static readonly ChangeLogSchema Application = Group.CreateInherited("ManicTime/Applications", new Version(1, 0, 0, 0));

    public static readonly ChangeLogSchema Document = Group.CreateInherited("ManicTime/Documents", new Version(1, 0, 0, 0));

    public static readonly ChangeLogSchema ComputerUsage = Group.CreateInherited("ManicTime/ComputerUsage", new Version(1, 0, 0, 0));

    public static readonly ChangeLogSchema Tag = GroupList.CreateInherited("ManicTime/Tags", new Version(1, 0, 0, 0));

    public static readonly ChangeLogSchema AutoTag = GroupList.CreateInherited("ManicTime/AutoTags", new Version(1, 0, 0, 0));

    private static readonly ChangeLogSchema[] All = { Group, GroupList, Application, Document, ComputerUsage, Tag, AutoTag };

    private static readonly Dictionary<string, string> DisplayNames = new()
    {
        [Application.Type.Name] = "Applications", [Document.Type.Name] = "Documents", [ComputerUsage.Type.Name] = "Computer usage", [Tag.Type.Name] = "Tags",
        [AutoTag.Type.Name] = "Auto tags"
    };

    /// <summary>The name a built-in schema's timelines are shown under, or null.</summary>
    public static string GetDisplayName(string name) => DisplayNames.GetValueOrDefault(name);

    /// <summary>A built-in schema by name, or null.</summary>
    public static ChangeLogSchema Get(string name) => All.FirstOrDefault(s => s.Type.Name == name);
}
