namespace Oblatix.ManicTime.Shared.Time;

/// <summary>Sums and averages of durations and times of day.</summary>
public static class TimeSecondsExtensions
{
    public static TimeSpanSeconds Sum<T>(this IEnumerable<T> items, Func<T, TimeSpanSeconds> getDuration) =>
        new(items.Sum(i => getDuration(i).Seconds));

    /// <summary>The sum of the durations there are; null when there is none.</summary>
    public static TimeSpanSeconds? Sum<T>(this IEnumerable<T> items, Func<T, TimeSpanSeconds?> getDuration)
    {
        var durations = items.Select(getDuration).Where(d => d != null).ToArray();
        return durations.Length == 0 ? null : new TimeSpanSeconds(durations.Sum(d => d.Value.Seconds));
    }

    public static TimeSpanSeconds Average<T>(this IEnumerable<T> items, Func<T, TimeSpanSeconds> getDuration) =>
        (TimeSpanSeconds)items.Average(i => (double)getDuration(i).Seconds);

    /// <summary>The average of the durations there are; null when there is none.</summary>
    public static TimeSpanSeconds? Average<T>(this IEnumerable<T> items, Func<T, TimeSpanSeconds?> getDuration)
    {
        var durations = items.Select(getDuration).Where(d => d != null).ToArray();
        return durations.Length == 0 ? null : (TimeSpanSeconds)durations.Average(d => (double)d.Value.Seconds);
    }

    /// <summary>The number of breaks between a day's active intervals.</summary>
    public static int GetNumberOfInterruptions(this TimeOnlyInterval[] activeTimes) => Math.Max(0, activeTimes.Length - 1);

    /// <summary>The average start time, in the day's order.</summary>
    public static TimeOnlySeconds AverageStartTime<T>(this IEnumerable<T> items, Func<T, TimeOnlySeconds> getTime, DayStartShift dayStartShift) =>
        items.AverageStartTime(i => (TimeOnlySeconds?)getTime(i), dayStartShift).Value;

    /// <summary>The average start time, in the day's order, of the items that have one.</summary>
    public static TimeOnlySeconds? AverageStartTime<T>(this IEnumerable<T> items, Func<T, TimeOnlySeconds?> getTime, DayStartShift dayStartShift) =>
        Average(items.Select(getTime).Where(t => t != null).Select(t => t.Value.ElapsedSinceDayStart(dayStartShift)), dayStartShift);

    /// <summary>The average end time, in the day's order.</summary>
    public static TimeOnlySeconds AverageEndTime<T>(this IEnumerable<T> items, Func<T, TimeOnlySeconds> getTime, DayStartShift dayStartShift) =>
        items.AverageEndTime(i => (TimeOnlySeconds?)getTime(i), dayStartShift).Value;

    /// <summary>The average end time, in the day's order (a day's end, at its start hour, counting as its last moment), of the items that have one.</summary>
    public static TimeOnlySeconds? AverageEndTime<T>(this IEnumerable<T> items, Func<T, TimeOnlySeconds?> getTime, DayStartShift dayStartShift) =>
        Average(items.Select(getTime).Where(t => t != null).Select(t => t.Value.EndTimeToElapsedSinceDayStart(dayStartShift).Seconds), dayStartShift);

    private static TimeOnlySeconds? Average(IEnumerable<long> elapsed, DayStartShift dayStartShift)
    {
        var values = elapsed.ToArray();
        return values.Length == 0 ? null : TimeOnlyInterval.FromElapsed((long)Math.Round(values.Average()), dayStartShift);
    }
}
