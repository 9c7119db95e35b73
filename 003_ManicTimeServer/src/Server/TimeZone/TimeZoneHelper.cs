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

    public static string GetIanaIdOrNull(this TimeZoneInfo timeZone)
    {
        if (timeZone.HasIanaId)
            return timeZone.Id;
        return TimeZoneInfo.TryConvertWindowsIdToIanaId(timeZone.Id, out var ianaId) ? ianaId : null;
    }

    /// <summary>A zone of a fixed offset or an abbreviation (Etc/GMT+5, UTC, EST5EDT), not of a place.</summary>
    public static bool IsGenericTimeZone(string ianaId) => ianaId.StartsWith("Etc/", StringComparison.Ordinal) || !ianaId.Contains('/');
}
