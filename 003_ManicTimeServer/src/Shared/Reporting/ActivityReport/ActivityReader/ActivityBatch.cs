namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;

/// <summary>The activities a query read, with the groups and group lists they have, by id.</summary>
public class ActivityBatch
{
    public GetActivitiesQuery Query { get; init; }

    public Dictionary<int, ActivityReportActivity> Activities { get; init; }

    public Dictionary<int, ReportGroup> Groups { get; init; }

    public Dictionary<int, ReportGroupList> GroupLists { get; init; }
}
