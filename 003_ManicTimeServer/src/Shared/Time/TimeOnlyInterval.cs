namespace Oblatix.ManicTime.Shared.Time;

/// <summary>
/// A part of a (shifted) day, from its start to its end time of day; an end at or before the start lies after
/// midnight, and an end equal to the start is the whole day.
/// </summary>
public record TimeOnlyInterval(TimeOnlySeconds Start, TimeOnlySeconds End)
{
    /// <summary>The part of this interval within the hours of the day (null when none).</summary>
    public TimeOnlyInterval Intersect(TimeOnlyHoursInterval hoursOfDay, DayStartShift dayStartShift)
    {
        var start = Math.Max(Start.ElapsedSinceDayStart(dayStartShift), hoursOfDay.Start.ElapsedSinceDayStart(dayStartShift));
        var end = Math.Min(ElapsedEnd(End, Start, dayStartShift), ElapsedEnd(hoursOfDay.End, hoursOfDay.Start, dayStartShift));
        return end <= start ? null : new TimeOnlyInterval(FromElapsed(start, dayStartShift), FromElapsed(end, dayStartShift));
    }

    public static long ElapsedEnd(TimeOnlySeconds end, TimeOnlySeconds start, DayStartShift dayStartShift)
    {
        var elapsed = end.ElapsedSinceDayStart(dayStartShift);
        return elapsed <= start.ElapsedSinceDayStart(dayStartShift) ? elapsed + TimeOnlySeconds.SecondsPerDay : elapsed;
    }

    public static TimeOnlySeconds FromElapsed(long elapsedSinceDayStart, DayStartShift dayStartShift) => new(elapsedSinceDayStart + dayStartShift.Hours * 3600L);
}
