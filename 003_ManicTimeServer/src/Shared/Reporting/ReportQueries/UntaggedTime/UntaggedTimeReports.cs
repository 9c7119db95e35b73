/*
 * Works out a user's untagged time for each day From..To, with days starting at the query's
 * day-start shift. It reads the user's timelines that have a public change log, takes the active
 * computer-usage time and all tag time within the range, and subtracts the tag time from the
 * active time. The remainder is then split into shifted days.
 */
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Intervals;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries.UntaggedTime;

/// <summary>
/// A user's untagged time: the active time of the user's computer-usage timelines that the user's tag timelines don't
/// cover, day by day in the devices' local time.
/// </summary>
public class UntaggedTimeReports
{
    private readonly ITimelineService _timelineService;
    private readonly IActivityReader _activityReader;

    public UntaggedTimeReports(ITimelineService timelineService, IActivityReader activityReader)
    {
        _timelineService = timelineService;
        _activityReader = activityReader;
    }

    public async Task<UntaggedTimeDay[]> GetAsync(GetUntaggedTimeQuery query, CancellationToken cancellationToken)
    {
        // The range starts at the first day's start hour and ends at the start hour after the last
        // day.
        var from = (DateTimeSeconds)(query.From.StartDateTime() + query.DayStartShift);
        var to = (DateTimeSeconds)(query.To.StartDateTime().AddDays(1) + query.DayStartShift);
        var timelines = (await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
            .Where(t => t.OwnerId == query.UserId && t.PublicChangeLog != null)
            .ToArray();

        // Reads the activities of timelines whose schema is or inherits the given one, clips them
        // to the range, drops those with no part inside it and joins the rest.
        async Task<Interval<DateTimeSeconds>[]> ReadAsync(string schemaName, bool onlyActive) =>
            (await _activityReader.GetAsync(new GetActivitiesQuery.General(timelines.Where(t => t.Schema.Type.IsOrInherits(schemaName)).Select(t => t.TimelineKey).ToArray(),
                    from, to), cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false))
                .Where(a => a.IsActive || !onlyActive)
                .Select(a => Interval.Create((DateTimeSeconds)a.StartTime.DateTime, (DateTimeSeconds)a.EndTime.DateTime).Intersect(Interval.Create(from, to)))
                .Where(i => i != null)
                .JoinIntervals();

        var activeTimes = await ReadAsync(ChangeLogSchemas.ComputerUsage.Type.Name, true).ConfigureAwait(false);
        // All tag activities count as tagged, whether active or not.
        var taggedTimes = await ReadAsync(ChangeLogSchemas.Tag.Type.Name, false).ConfigureAwait(false);
        var untaggedByDay = Subtract(activeTimes, taggedTimes).GetTimeIntervalsByShiftedDay(query.DayStartShift);
        // Every day in From..To gets an entry, with an empty array for a day without untagged
        // time.
        return query.From.Through(query.To)
            .Select(d => DateOnly.FromDateTime(d.StartDateTime()))
            .Select(d => new UntaggedTimeDay(d, untaggedByDay.GetValueOrDefault(d, Array.Empty<TimeOnlyInterval>())))
            .ToArray();
    }

    /// <summary>The parts of the intervals the others don't cover; both joined and in order.</summary>
    private static IEnumerable<Interval<DateTimeSeconds>> Subtract(Interval<DateTimeSeconds>[] intervals, Interval<DateTimeSeconds>[] others)
    {
        // Walks each interval with a cursor that starts at its start; the others must be in start
        // order for the gaps to come out right.
        foreach (var interval in intervals)
        {
            var start = interval.Start;
            // For each other interval that overlaps, the gap before it is yielded and the cursor
            // moves past its end. For 9–12 with others 10–10:30 and 11–13, this gives 9–10 and
            // 10:30–11, and the cursor ends at 13.
            foreach (var other in others.Where(o => o.End > interval.Start && o.Start < interval.End))
            {
                if (other.Start > start)
                    yield return Interval.Create(start, other.Start);
                start = other.End > start ? other.End : start;
            }
            // The tail after the last overlap is yielded only if the cursor is still inside the
            // interval.
            if (interval.End > start)
                yield return Interval.Create(start, interval.End);
        }
    }
}
