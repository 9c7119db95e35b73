namespace Oblatix.ManicTime.Shared.Intervals;

public static class IntervalExtensions
{
    /// <summary>The interval from the earliest start to the latest end of the intervals.</summary>
    public static Interval<T> GetSpan<T>(this IEnumerable<Interval<T>> intervals) where T : IComparable<T>
    {
        var all = intervals.ToArray();
        return Interval.Create(all.Select(i => i.Start).Min(), all.Select(i => i.End).Max());
    }

    /// <summary>The intervals in order, those that overlap or touch joined into one.</summary>
    public static Interval<T>[] JoinIntervals<T>(this IEnumerable<Interval<T>> intervals) where T : IComparable<T>
    {
        var joined = new List<Interval<T>>();
        foreach (var interval in intervals.OrderBy(i => i.Start))
        {
            if (joined.Count > 0 && interval.Start.CompareTo(joined[^1].End) <= 0)
                joined[^1] = joined[^1] with { End = interval.End.CompareTo(joined[^1].End) > 0 ? interval.End : joined[^1].End };
            else
                joined.Add(interval);
        }
        return joined.ToArray();
    }

    /// <summary>
    /// For each item, the parts of the intervals that lie within it (none for an item they miss), in the given order.
    /// </summary>
    public static IEnumerable<(T Item, Interval<DateTime>[] Intersections)> IntervalIntersectionsIncludingEmpty<T>(this IEnumerable<T> items,
        IEnumerable<Interval<DateTime>> intervals, Func<T, DateTime> getStart, Func<T, DateTime> getEnd, IntervalOrder order)
    {
        var all = intervals.ToArray();
        foreach (var item in items)
        {
            var intersections = all.Select(i => Interval.Create(getStart(item), getEnd(item)).Intersect(i)).Where(i => i != null && i.End > i.Start);
            yield return (item, (order == IntervalOrder.Ascending ? intersections.OrderBy(i => i.Start) : intersections.OrderByDescending(i => i.Start)).ToArray());
        }
    }
}
