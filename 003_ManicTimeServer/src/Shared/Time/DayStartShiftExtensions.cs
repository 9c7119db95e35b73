namespace Oblatix.ManicTime.Shared.Time;

public static class DayStartShiftExtensions
{
    /// <summary>Seconds from the start of the (shifted) day to this time: 0 to 86399.</summary>
    public static long ElapsedSinceDayStart(this TimeOnlySeconds time, DayStartShift dayStartShift) => (time - new TimeOnlySeconds(dayStartShift.Hours * 3600L)).Seconds;
}
