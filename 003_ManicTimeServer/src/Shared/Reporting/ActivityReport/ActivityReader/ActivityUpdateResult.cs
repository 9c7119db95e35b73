namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;

/// <summary>The activities, groups and group lists a timeline's changes created, changed or deleted, by id.</summary>
public class ActivityUpdateResult
{
    public Dictionary<int, ActivityReportActivity> CreatedOrUpdatedActivities { get; init; }

    public Dictionary<int, ReportGroup> CreatedOrUpdatedGroups { get; init; }

    public Dictionary<int, ReportGroupList> CreatedOrUpdatedGroupLists { get; init; }

    public int[] DeletedActivityIds { get; init; }

    /// <summary>The deleted groups and group lists.</summary>
    public int[] DeletedGroupIds { get; init; }
}
