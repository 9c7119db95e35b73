namespace Oblatix.ManicTime.Shared.Intervals;

public static class DateOnlyIntervalExtensions
{
    /// <summary>The days from Monday to Friday in the interval that are not work-free days; none for no interval.</summary>
    public static int WorkDays(this Interval<DateOnly> interval, IReadOnlySet<DateOnly> workFreeDays)
    {
        if (interval == null)
            return 0;

        var workDays = 0;
        for (var day = interval.Start; day <= interval.End; day = day.AddDays(1))
        {
            if (day.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday) && !workFreeDays.Contains(day))
                workDays++;
        }
        return workDays;
    }
}
