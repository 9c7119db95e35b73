/*
 * Finds, per group, the earliest start and latest end of the active activities of the query's
 * timelines. Each timeline is read whole, with no date range, one at a time, so every activity is
 * tied to its timeline's owner. An activity counts toward each group that ReportQueryGroups gives
 * for its timeline and shifted day.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DayStartShifting;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries.LastActiveTime;

/// <summary>When each group was first and last active: its activities (of computer usage those that are active), grouped by their day for a grouping by day.</summary>
public class LastActiveTimeReport
{
    private readonly IActivityReader _activityReader;
    private readonly TeamDatabase _teamDatabase;
    private readonly GlobalAppSettings _appSettings;

    public LastActiveTimeReport(IActivityReader activityReader, TeamDatabase teamDatabase, GlobalAppSettings appSettings)
    {
        _activityReader = activityReader;
        _teamDatabase = teamDatabase;
        _appSettings = appSettings;
    }

    public async Task<GetLastActiveTimeGroup[]> GetAsync(GetLastActiveTimeQuery query, CancellationToken cancellationToken)
    {
        TimeSpan shift = _appSettings.GetSnapshot().GetDayStartShift();
        // Teams are loaded only for a grouping by team; other groupings pass an empty array.
        var teams = query.GroupBy == GroupByUnit.Team ? await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false) : Array.Empty<Team>();
        var spans = new Dictionary<string, (DateTime First, DateTime Last)>();
        foreach (var timeline in query.ReportQuery.Timelines)
        {
            // The query has no from or to, so every activity of the timeline is read.
            await foreach (var activity in _activityReader.GetAsync(new GetActivitiesQuery.General(new[] { timeline.TimelineKey }), cancellationToken).ConfigureAwait(false))
            {
                if (!activity.IsActive)
                    continue;
                var (start, end) = (activity.StartTime.DateTime, activity.EndTime.DateTime);
                // The date passed is the shifted day the activity starts in: with a 4-hour shift,
                // an activity starting at 02:00 belongs to the day before.
                foreach (var groupId in ReportQueryGroups.GetGroupIds(timeline, query.GroupBy, teams, new Date(start - shift)))
                    spans[groupId] = spans.TryGetValue(groupId, out var span) ? (start < span.First ? start : span.First, end > span.Last ? end : span.Last) : (start, end);
            }
        }

        // Groups without any active activity are absent; the order follows the dictionary, not
        // time.
        return spans.Select(s => new GetLastActiveTimeGroup { GroupId = s.Key, FirstActiveTime = s.Value.First, LastActiveTime = s.Value.Last }).ToArray();
    }
}
