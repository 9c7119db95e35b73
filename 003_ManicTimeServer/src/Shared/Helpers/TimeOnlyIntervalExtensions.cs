using Oblatix.ManicTime.Shared.Intervals;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Shared.Helpers;

/// <summary>Intervals of a (shifted) day, compared in the order of the day: from its start hour to the next day's.</summary>
public static class TimeOnlyIntervalExtensions
{
    /// <summary>The intervals in the day's order, those that overlap or touch joined into one.</summary>
    public static IEnumerable<TimeOnlyInterval> JoinUnorderedIntervals(this IEnumerable<TimeOnlyInterval> intervals, DayStartShift dayStartShift)
    {
        (long Start, long End)? current = null;
        foreach (var (start, end) in intervals.Select(i => Elapsed(i, dayStartShift)).OrderBy(i => i.Start))
        {
            if (current is { } c && start <= c.End)
            {
                current = (c.Start, Math.Max(c.End, end));
                continue;
            }
            if (current is { } done)
                yield return FromElapsed(done, dayStartShift);
            current = (start, end);
        }
        if (current is { } last)
            yield return FromElapsed(last, dayStartShift);
    }

    /// <summary>For each interval (in the day's order), the parts of <paramref name="others"/> (in the day's order) that lie within it.</summary>
    public static IEnumerable<(TimeOnlyInterval, TimeOnlyInterval[])> IntervalIntersectionsFromOrderedIntervals(this TimeOnlyInterval[] intervals, TimeOnlyInterval[] others,
        DayStartShift dayStartShift)
    {
        var elapsedOthers = others.Select(o => Elapsed(o, dayStartShift)).ToArray();
        foreach (var interval in intervals)
        {
            var (start, end) = Elapsed(interval, dayStartShift);
            yield return (interval, elapsedOthers
                .Select(o => (Start: Math.Max(start, o.Start), End: Math.Min(end, o.End)))
                .Where(o => o.End > o.Start)
                .Select(o => FromElapsed(o, dayStartShift))
                .ToArray());
        }
    }

    /// <summary>
    /// The intervals cut at the start of each (shifted) day, as times of those days. A day's times are in the
    /// day's order; an interval that runs to the next day's start ends at that start.
    /// </summary>
    public static Dictionary<DateOnly, TimeOnlyInterval[]> GetTimeIntervalsByShiftedDay(this IEnumerable<Interval<DateTimeSeconds>> intervals, DayStartShift dayStartShift)
    {
        var byDay = new Dictionary<DateOnly, List<(long Start, long End)>>();
        foreach (var interval in intervals.Where(i => i.End > i.Start))
        {
            var start = interval.Start.Value;
            while (start < interval.End.Value)
            {
                var day = ((DateTimeSeconds)start).ShiftedStartDate(dayStartShift);
                var dayStart = day.ToDateTime(TimeOnly.MinValue) + (TimeSpan)dayStartShift;
                var end = interval.End.Value < dayStart.AddDays(1) ? interval.End.Value : dayStart.AddDays(1);
                if (!byDay.TryGetValue(day, out var list))
                    byDay[day] = list = new List<(long, long)>();
                list.Add(((long)(start - dayStart).TotalSeconds, (long)(end - dayStart).TotalSeconds));
                start = end;
            }
        }
        return byDay.ToDictionary(d => d.Key, d => d.Value.OrderBy(i => i.Start).Select(i => FromElapsed(i, dayStartShift)).ToArray());
    }

    private static (long Start, long End) Elapsed(TimeOnlyInterval interval, DayStartShift dayStartShift) =>
        (interval.Start.ElapsedSinceDayStart(dayStartShift), TimeOnlyInterval.ElapsedEnd(interval.End, interval.Start, dayStartShift));

    private static TimeOnlyInterval FromElapsed((long Start, long End) interval, DayStartShift dayStartShift) =>
        new(TimeOnlyInterval.FromElapsed(interval.Start, dayStartShift), TimeOnlyInterval.FromElapsed(interval.End, dayStartShift));
}
