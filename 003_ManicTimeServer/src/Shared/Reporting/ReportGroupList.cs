namespace Oblatix.ManicTime.Shared.Reporting;

/// <summary>A list of groups of a timeline's report: a tag combination.</summary>
public class ReportGroupList
{
    public int GroupListId { get; init; }

    /// <summary>The keys of its groups, joined with ", ".</summary>
    public string Key { get; init; }

    /// <summary>The names of its groups, joined with ", ".</summary>
    public string Name { get; init; }

    public string Color { get; init; }

    public byte ReportGroupType { get; init; }

    public ReportGroup[] Groups { get; set; }

    public int[] GroupIds => Groups?.Select(g => g.GroupId).ToArray();
}
