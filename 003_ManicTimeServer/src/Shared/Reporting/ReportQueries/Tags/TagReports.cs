/*
 * Totals the seconds of each tag combination on the query's tag timelines over calendar days
 * From..To, with no day-start shift. It also splits the totals by week or by month. Activities are
 * clipped to the range and filtered, then grouped into rows by key, ignoring case, with one column
 * per period that has time.
 */
using Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.ManicTime.Shared.Tags;

namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries.Tags;

/// <summary>The time of the tag combinations of tag timelines, in total and by week (starting Monday) or month.</summary>
public class TagReports
{
    private readonly IActivityReader _activityReader;

    public TagReports(IActivityReader activityReader)
    {
        _activityReader = activityReader;
    }

    public async Task<TagReportResult> GetAsync(GetTagsQuery query, CancellationToken cancellationToken)
    {
        var (start, end) = (query.From.StartDateTime(), query.To.StartDateTime().AddDays(1));
        // Only timelines whose schema gives the Tag group type are read.
        var timelineKeys = query.Query.Timelines.Where(t => ActivityReader.GetReportGroupType(t.Timeline.Schema) == ReportGroupType.Tag).Select(t => t.TimelineKey).ToArray();
        var times = new List<(string Key, DateOnly Period, long Seconds)>();
        await foreach (var activity in _activityReader.GetAsync(new GetActivitiesQuery.General(timelineKeys, start, end), cancellationToken).ConfigureAwait(false))
        {
            // The row key is the tag combination's name, or else the group's name, or else the
            // activity's own name; activities without any of these are skipped.
            var key = activity.GroupList?.Name ?? activity.Group?.Name ?? activity.Name;
            var activityStart = activity.StartTime.DateTime < start ? start : activity.StartTime.DateTime;
            var activityEnd = activity.EndTime.DateTime > end ? end : activity.EndTime.DateTime;
            // Weekday and hour filters test only the clipped start, so an activity that passes
            // counts in full even where it runs past the hours. Every requested tag must be one of
            // the key's single tags, ignoring case.
            if (key == null || activityEnd <= activityStart
                || (query.DaysOfWeek != null && !query.DaysOfWeek.Contains(activityStart.DayOfWeek))
                || (query.HoursOfDay is [var fromHour, var toHour] && (activityStart.Hour < fromHour || activityStart.Hour >= toHour))
                || (query.Tags != null && !query.Tags.All(t => TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(key).Contains(t, StringComparer.OrdinalIgnoreCase)))
                || (query.Search != null && !key.Contains(query.Search, StringComparison.OrdinalIgnoreCase)))
                continue;
            // The whole clipped activity goes to the period its start falls in, and the cast drops
            // fractions of a second.
            times.Add((key, PeriodStart(DateOnly.FromDateTime(activityStart), query.TotalBy), (long)(activityEnd - activityStart).TotalSeconds));
        }

        // The columns are only the periods that got time, in ascending order.
        var periods = times.Select(t => t.Period).Distinct().Order().ToArray();
        // Rows are ordered by total seconds, largest first; a row keeps the casing of its first
        // key.
        var rows = times.GroupBy(t => t.Key, StringComparer.OrdinalIgnoreCase).OrderByDescending(r => r.Sum(t => t.Seconds)).ToArray();
        return new TagReportResult(
            rows.Select(r => new TagReportRow(r.Key)).ToArray(),
            periods,
            rows.Select(r => new[] { r.Sum(t => t.Seconds) }.Concat(periods.Select(p => r.Where(t => t.Period == p).Sum(t => t.Seconds))).ToArray()).ToArray());
    }

    /// <summary>
    /// Weeks start on Monday: ((int)DayOfWeek + 6) % 7 steps Sunday (0) back 6 days, Wednesday (3)
    /// back 2 and Monday back 0.
    /// </summary>
    private static DateOnly PeriodStart(DateOnly day, TagReportTotalBy totalBy) =>
        totalBy == TagReportTotalBy.Month ? new DateOnly(day.Year, day.Month, 1) : day.AddDays(-(((int)day.DayOfWeek + 6) % 7));
}
