namespace Oblatix.ManicTime.Shared.Intervals;

/// <summary>The order of a sequence of intervals, by their times.</summary>
public enum IntervalOrder
{
    Ascending,
    Descending
}
