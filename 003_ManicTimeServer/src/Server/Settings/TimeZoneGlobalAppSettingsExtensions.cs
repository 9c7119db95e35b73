using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Server.TimeZone;
using System;

namespace Oblatix.ManicTime.Server.Settings;

public static class TimeZoneGlobalAppSettingsExtensions
{
    /// <summary>
    /// A missing id, or one that cannot be resolved, always falls back to the server's local time
    /// zone. It never throws.
    /// </summary>
    public static TimeZoneInfo GetTimeZoneInfoOrLocal(this IGlobalAppSettingsSnapshot snapshot)
    {
        var timeZoneId = snapshot.GetGeneralTimeZoneId();
        if (timeZoneId == null)
            return TimeZoneInfo.Local;

        try
        {
            return TimeZoneHelper.GetTimeZone(timeZoneId);
        }
        catch (Exception) //Time zone was removed or cannot be found, return the local time zone
        {
            return TimeZoneInfo.Local;
        }
    }
}
