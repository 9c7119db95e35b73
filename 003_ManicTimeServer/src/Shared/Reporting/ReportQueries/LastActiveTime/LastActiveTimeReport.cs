using System.Globalization;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries.LastActiveTime;

/// <summary>When each group ("0" for all together, else the team's or the user's id) was first and last active, by the bounds of its timelines' activities.</summary>
public class LastActiveTimeReport
{
    private readonly EntityReportDatabase _entityReportDatabase;
    private readonly TeamDatabase _teamDatabase;

    public LastActiveTimeReport(EntityReportDatabase entityReportDatabase, TeamDatabase teamDatabase)
    {
        _entityReportDatabase = entityReportDatabase;
        _teamDatabase = teamDatabase;
    }

    public async Task<GetLastActiveTimeGroup[]> GetAsync(GetLastActiveTimeQuery query, CancellationToken cancellationToken)
    {
        var teams = query.GroupBy == GroupByUnit.Team ? await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false) : null;
        var bounds = new List<(string GroupId, DateTime? First, DateTime? Last)>();
        foreach (var timeline in query.ReportQuery.Timelines)
        {
            var (first, last) = await _entityReportDatabase.GetActivityBoundsAsync(timeline.Timeline.PublishKey, cancellationToken).ConfigureAwait(false);
            var userId = timeline.Owner.UserId;
            var groupIds = query.GroupBy switch
            {
                GroupByUnit.None => new[] { "0" },
                GroupByUnit.Team => teams.Where(t => t.Members.Any(m => m.UserId == userId)).Select(t => t.TeamId.ToString(CultureInfo.InvariantCulture)).ToArray(),
                _ => new[] { userId.ToString(CultureInfo.InvariantCulture) }
            };
            bounds.AddRange(groupIds.Select(g => (g, first?.DateTime, last?.DateTime)));
        }
        return bounds.GroupBy(b => b.GroupId).Select(g => new GetLastActiveTimeGroup { GroupId = g.Key, FirstActiveTime = g.Min(b => b.First), LastActiveTime = g.Max(b => b.Last) }).ToArray();
    }
}
