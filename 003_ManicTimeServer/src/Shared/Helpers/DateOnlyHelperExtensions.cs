namespace Oblatix.ManicTime.Shared.Helpers;

public static class DateOnlyHelperExtensions
{
    public static bool IsWeekend(this DateOnly date) => date.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday;

    /// <summary>The days from this one up to <paramref name="last"/>, both included.</summary>
    public static IEnumerable<DateOnly> Through(this DateOnly first, DateOnly last)
    {
        for (var day = first; day <= last; day = day.AddDays(1))
            yield return day;
    }

    /// <summary>The first day of the date's week, the week starting on <paramref name="firstDayOfWeek"/>.</summary>
    public static DateOnly WeekStart(this DateOnly date, DayOfWeek firstDayOfWeek) => date.AddDays(-(((int)date.DayOfWeek - (int)firstDayOfWeek + 7) % 7));

    public static DateOnly MonthStart(this DateOnly date) => new(date.Year, date.Month, 1);

    public static DateOnly YearStart(this DateOnly date) => new(date.Year, 1, 1);

    public static DateOnly MonthEnd(this DateOnly date) => date.MonthStart().AddMonths(1).AddDays(-1);
}
