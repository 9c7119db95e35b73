namespace Oblatix.ManicTime.Shared.Intervals;

/// <summary>The span from Start to End, both included.</summary>
public record Interval<T>(T Start, T End) where T : IComparable<T>
{
    /// <summary>The part both intervals cover, or null when they don't meet.</summary>
    public Interval<T> Intersect(Interval<T> other)
    {
        var start = Start.CompareTo(other.Start) >= 0 ? Start : other.Start;
        var end = End.CompareTo(other.End) <= 0 ? End : other.End;
        return start.CompareTo(end) <= 0 ? new Interval<T>(start, end) : null;
    }
}
