namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport;

/// <summary>The activity report data of the timelines: the Reporting database.</summary>
public interface IActivityReportDatabase
{
    EntityReportDatabase EntityReportDatabase { get; }

    /// <summary>The timeline's report (the change it is current with), or null when it has none yet.</summary>
    Task<EntityReport> GetReportAsync(string publishKey, CancellationToken cancellationToken = default);

    /// <summary>Its database server, e.g. "PostgreSql 16.4".</summary>
    Task<string> GetDatabaseServerAsync(CancellationToken cancellationToken);

    /// <summary>The groups of a type with the keys, from all timelines' reports, one of each key.</summary>
    Task<ReportGroup[]> GetCommonGroupsAsync(ReportGroupType reportGroupType, string[] keys, CancellationToken cancellationToken);

    /// <summary>The group lists (tag combinations) of a type whose names start with the prefix, from all timelines' reports, one of each name.</summary>
    Task<ReportGroupList[]> GetCommonGroupListsAsync(ReportGroupType reportGroupType, string prefix, CancellationToken cancellationToken);

    /// <summary>When each of the timelines' first activity started and last ended; none for a timeline without activities.</summary>
    IAsyncEnumerable<TimelineActivitySummary> GetTimelineActivitySummaries(string[] publishKeys, CancellationToken cancellationToken);
}
