namespace Oblatix.ManicTime.Server.TimeZone;

public static class TimeZoneInfoExtensions
{
    /// <summary>The clock time now in the time zone.</summary>
    public static DateTime Now(this TimeZoneInfo timeZone) => TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, timeZone);

    public static DateOnly Today(this TimeZoneInfo timeZone) => DateOnly.FromDateTime(timeZone.Now());
}
