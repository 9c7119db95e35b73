/*
 * Reports, per group, the days its members were active and their average first and last active
 * time. GetAsync reads each timeline's active activities, splits each over the shifted days it
 * touches, clips it to that day's window and keeps each owner's earliest start and latest end per
 * group and day. The result averages those spans over the owners.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DayStartShifting;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries.ActiveTime;

/// <summary>
/// The days each group was active: a day (which starts at the day-start hour) counts when a member's activities
/// (of computer usage those that are active) fall in it; its start and end are the members' first and last, averaged.
/// </summary>
public class ActiveTimeReports
{
    private readonly IActivityReader _activityReader;
    private readonly TeamDatabase _teamDatabase;
    private readonly GlobalAppSettings _appSettings;

    public ActiveTimeReports(IActivityReader activityReader, TeamDatabase teamDatabase, GlobalAppSettings appSettings)
    {
        _activityReader = activityReader;
        _teamDatabase = teamDatabase;
        _appSettings = appSettings;
    }

    /// <summary>
    /// Reads one timeline at a time so each activity's owner is known; a group's day keeps one span
    /// per owner, however many timelines that owner has.
    /// </summary>
    public async Task<GetActiveTimeResult> GetAsync(GetActiveTimeQuery query, CancellationToken cancellationToken)
    {
        TimeSpan shift = _appSettings.GetSnapshot().GetDayStartShift();
        // Teams are loaded only when grouping by team; every other grouping gets an empty array.
        var teams = query.GroupBy == GroupByUnit.Team ? await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false) : Array.Empty<Team>();
        // The read range runs from the first day's start hour to the start hour after the last
        // day, so the shifted days at both ends are whole.
        var from = query.From.StartDateTime() + shift;
        var to = query.To.StartDateTime().AddDays(1) + shift;
        // a member's first start and last end, by group and day
        var spans = new Dictionary<string, Dictionary<Date, Dictionary<int, (DateTime Start, DateTime End)>>>();
        foreach (var timeline in query.ReportQuery.Timelines)
        {
            await foreach (var activity in _activityReader.GetAsync(new GetActivitiesQuery.General(new[] { timeline.TimelineKey }, from, to), cancellationToken)
                               .ConfigureAwait(false))
            {
                if (!activity.IsActive)
                    continue;
                // Steps through each shifted day the activity touches: with a 4-hour shift, an
                // activity from 02:00 to 05:00 counts 02:00–04:00 on the day before and
                // 04:00–05:00 on its own day.
                for (var day = activity.StartTime.DateTime - shift; day.Date < activity.EndTime.DateTime - shift; day = day.Date.AddDays(1))
                {
                    var date = new Date(day);
                    var (start, end) = GetWindow(query, day.Date, shift);
                    start = activity.StartTime.DateTime > start ? activity.StartTime.DateTime : start;
                    end = activity.EndTime.DateTime < end ? activity.EndTime.DateTime : end;
                    // Skips a day that is empty after clipping, falls outside From..To or is on a
                    // weekday the query leaves out.
                    if (start >= end || date < query.From || date > query.To || query.DaysOfWeek != null && !query.DaysOfWeek.Contains(date.DayOfWeek))
                        continue;
                    foreach (var groupId in ReportQueryGroups.GetGroupIds(timeline, query.GroupBy, teams, date))
                    {
                        var members = spans.TryGetValue(groupId, out var days) ? days : spans[groupId] = new();
                        var times = members.TryGetValue(date, out var byMember) ? byMember : members[date] = new();
                        // Widens the owner's span for this group and day to the earliest start and
                        // the latest end seen.
                        times[timeline.Owner.UserId] = times.TryGetValue(timeline.Owner.UserId, out var span)
                            ? (start < span.Start ? start : span.Start, end > span.End ? end : span.End)
                            : (start, end);
                    }
                }
            }
        }

        // Offsets are measured from the day's calendar midnight, so with a shift an end after
        // midnight gives more than 24 hours; groups come in no set order, their days in date
        // order.
        return new GetActiveTimeResult
        {
            FromDate = query.From,
            ToDate = query.To,
            Groups = spans.Select(g => new GetActiveTimeGroup
            {
                GroupId = g.Key,
                ActiveDays = g.Value.OrderBy(d => d.Key).Select(d => new GetActiveTimeDay
                {
                    Day = d.Key,
                    ActiveAverageStartTime = TimeSpan.FromSeconds(d.Value.Values.Average(s => (s.Start - d.Key.StartDateTime()).TotalSeconds)),
                    ActiveAverageEndTime = TimeSpan.FromSeconds(d.Value.Values.Average(s => (s.End - d.Key.StartDateTime()).TotalSeconds))
                }).ToArray()
            }).ToArray()
        };
    }

    /// <summary>The part of the day the query counts: the day from its start hour, or its hours [from, to].</summary>
    private static (DateTime Start, DateTime End) GetWindow(GetActiveTimeQuery query, DateTime day, TimeSpan shift) =>
        query.HoursOfDay is [var fromHour, var toHour]
            ? (day.AddHours(fromHour), day.AddHours(toHour))
            : (day + shift, day.AddDays(1) + shift);
}
