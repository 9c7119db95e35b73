/*
 * Converts work-time settings to whole seconds: start and end times after applying a day start
 * shift, and expected work hours.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Time;
using System;

namespace Oblatix.ManicTime.Server.Settings;

public static class WorkTimeSettingsExtensions
{
    public static int StartTimeSpanToSecondsWithDayStartShift(this TimeSpan start, DayStartShift dayStartShift)
    {
        return Convert.ToInt32(start.AsShiftedStartTime(dayStartShift).TotalSeconds);
    }

    public static int EndTimeSpanToSecondsWithDayStartShift(this TimeSpan end, DayStartShift dayStartShift)
    {
        return Convert.ToInt32(end.AsShiftedEndTime(dayStartShift).TotalSeconds);
    }

    public static int ExpectedWorkHoursToSeconds(this double workHours)
    {
        // Convert.ToInt32 rounds to the nearest second and throws on overflow; for example, 7.5
        // hours gives 27000.
        return Convert.ToInt32(TimeSpan.FromHours(workHours).TotalSeconds);
    }
}
