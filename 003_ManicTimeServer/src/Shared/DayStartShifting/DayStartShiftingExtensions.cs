using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Shared.DayStartShifting;

public static class DayStartShiftingExtensions
{
    /// <summary>The hour at which the users' days start.</summary>
    public static DayStartShift GetDayStartShift(this IGlobalAppSettingsSnapshot snapshot) => new(snapshot.Get<int>("general.dayStartShift"));

    /// <summary>The (shifted) day a time that ends something ends: an end at the day's start hour ends the day before.</summary>
    public static DateOnly AsEndDateOnly(this DateTimeOffset endTime, TimeSpan dayStartShift) => DateOnly.FromDateTime(endTime.DateTime - dayStartShift - TimeSpan.FromTicks(1));

    /// <summary>The interval cut at the start of each (shifted) day of its local clock, each part with its day.</summary>
    public static IEnumerable<(DateOnly, T)> GetIntervalsByDate<T>(this DateTimeOffset startTime, DateTimeOffset endTime, TimeSpan dayStartShift,
        Func<DateTimeOffset?, DateTimeOffset?, T> create) where T : class
    {
        var start = startTime;
        while (start < endTime)
        {
            var day = DateOnly.FromDateTime(start.DateTime - dayStartShift);
            var nextDayStart = new DateTimeOffset(day.AddDays(1).ToDateTime(TimeOnly.MinValue) + dayStartShift, start.Offset);
            var end = endTime < nextDayStart ? endTime : nextDayStart;
            if (create(start, end) is { } part)
                yield return (day, part);
            start = end;
        }
    }
}
