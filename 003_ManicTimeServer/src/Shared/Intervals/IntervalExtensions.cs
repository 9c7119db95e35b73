namespace Oblatix.ManicTime.Shared.Intervals;

public static class IntervalExtensions
{
    /// <summary>The interval from the earliest start to the latest end of the intervals.</summary>
    public static Interval<T> GetSpan<T>(this IEnumerable<Interval<T>> intervals) where T : IComparable<T>
    {
        var all = intervals.ToArray();
        return Interval.Create(all.Select(i => i.Start).Min(), all.Select(i => i.End).Max());
    }
}
