namespace Oblatix.ManicTime.Server.TimeZone;

public static class TimeZoneHelper
{
    /// <summary>A time zone by its Windows or IANA id, whichever this system knows.</summary>
    public static TimeZoneInfo GetTimeZone(string id)
    {
        if (TimeZoneInfo.TryFindSystemTimeZoneById(id, out var timeZone))
            return timeZone;
        if (TimeZoneInfo.TryConvertWindowsIdToIanaId(id, out var ianaId))
            return TimeZoneInfo.FindSystemTimeZoneById(ianaId);
        if (TimeZoneInfo.TryConvertIanaIdToWindowsId(id, out var windowsId))
            return TimeZoneInfo.FindSystemTimeZoneById(windowsId);
        throw new TimeZoneNotFoundException("Unknown time zone: " + id);
    }
}
