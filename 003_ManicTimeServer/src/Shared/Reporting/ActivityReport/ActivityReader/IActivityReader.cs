/*
 * Reads report activities of timelines, either as a stream or as an id-indexed batch, along with a
 * timeline's changes since a given change and its groups.
 */
using Oblatix.ManicTime.Shared.Timelines;
namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;

public interface IActivityReader
{
    IAsyncEnumerable<ActivityReportActivity> GetAsync(GetActivitiesQuery query, CancellationToken cancellationToken);

    /// <summary>The activities of one timeline's query at once, with their groups and group lists.</summary>
    Task<ActivityBatch> GetBatchAsync(GetActivitiesQuery query, CancellationToken cancellationToken);

    /// <summary>
    /// Returns what changed after the query's last change, cut off at its current change.
    /// </summary>
    Task<ActivityUpdateResult> GetUpdatesAsync(GetUpdatesQuery query, GetUpdatesOptions options, CancellationToken cancellationToken);

    Task<(Dictionary<int, ReportGroup> Groups, Dictionary<int, ReportGroupList> GroupLists)> GetGroupsAsync(Timeline timeline, CancellationToken cancellationToken);
}
