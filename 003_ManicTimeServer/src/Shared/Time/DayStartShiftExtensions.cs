namespace Oblatix.ManicTime.Shared.Time;

/// <summary>Times of a day that starts at its shift hour, counted from that start.</summary>
public static class DayStartShiftExtensions
{
    /// <summary>Seconds from the start of the (shifted) day to this time: 0 to 86399.</summary>
    public static long ElapsedSinceDayStart(this TimeOnlySeconds time, DayStartShift dayStartShift) => (time - new TimeOnlySeconds(dayStartShift.Hours * 3600L)).Seconds;

    public static TimeOnlySeconds DayStartTime(this DayStartShift dayStartShift) => new(dayStartShift.Hours * 3600L);

    public static TimeSpanSeconds StartTimeToElapsedSinceDayStart(this TimeOnlySeconds time, DayStartShift dayStartShift) => new(time.ElapsedSinceDayStart(dayStartShift));

    /// <summary>An end at the day's start hour is the day's last moment (24 hours after its start).</summary>
    public static TimeSpanSeconds EndTimeToElapsedSinceDayStart(this TimeOnlySeconds time, DayStartShift dayStartShift) =>
        new(time.ElapsedSinceDayStart(dayStartShift) is 0 ? TimeOnlySeconds.SecondsPerDay : time.ElapsedSinceDayStart(dayStartShift));
}
