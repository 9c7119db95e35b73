/*
 * Formats nullable second counts and dates into export cell strings; in each helper, a null value
 * gives an empty string.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DataExport;
using Oblatix.ManicTime.Shared.DataExport.Formatting;
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Shared.Display;
using System;
using System.Globalization;

namespace Oblatix.ManicTime.Server.DataExport;

public static class ServerExportHelper
{
    public static string GetTimeOfDayString(this int? value, DisplayHourFormat format)
    {
        if (value == null)
        {
            return string.Empty;
        }

        // TimeOnly.FromTimeSpan throws when the value is negative or reaches 24 hours. Example:
        // 49500 seconds gives "13:45:00" with the 24-hour format, or "01:45:00 PM" otherwise.
        TimeOnly timeOnly = TimeOnly.FromTimeSpan((TimeSpan)TimeSpanSeconds.FromSeconds(value.Value));
        return timeOnly.ToString(format == DisplayHourFormat.Format24 ? "R" : "hh:mm:ss tt", CultureInfo.InvariantCulture);
    }

    public static string GetTimespanString(this int? value, TimeSpanFormat format, string decimalSeparator)
    {
        if (value == null)
        {
            return string.Empty;
        }

        if (format == TimeSpanFormat.Decimal)
        {
            // Example: 5400 seconds is 1.5 hours, "F" gives "1.50", and a "," separator yields
            // "1,50h".
            return TimeSpan.FromSeconds(value.Value).TotalHours.ToString("F", CultureInfo.InvariantCulture).Replace(".", decimalSeparator) + "h";
        }

        // Duration() removes the sign, which is added back in front. Seconds are truncated and
        // hours are not wrapped at 24. Example: -5430 gives "-01:30", and 90000 gives "25:00".
        TimeSpan duration = TimeSpan.FromSeconds(value.Value).Duration();
        return (value.Value < 0 ? "-" : "") + ((long)duration.TotalHours).ToString("00", CultureInfo.InvariantCulture) + ":" + duration.Minutes.ToString("00", CultureInfo.InvariantCulture);
    }

    public static string GetDateString(DateTime? value, ExportDateTimeFormat format, string? displayFormat = null)
    {
        if (value == null)
        {
            return string.Empty;
        }

        // Only the calendar date is kept for the text formats, while UnixTimestamp uses the full
        // DateTime value. SystemCustom with a null displayFormat falls through to the throwing
        // arm.
        DateOnly dateOnly = new(value.Value.Year, value.Value.Month, value.Value.Day);
        return format switch
        {
            ExportDateTimeFormat.System => dateOnly.ToString("O", CultureInfo.InvariantCulture),
            ExportDateTimeFormat.SystemCustom when displayFormat != null => dateOnly.ToString(displayFormat, CultureInfo.InvariantCulture),
            ExportDateTimeFormat.UnixTimestamp => ExportValueFormatHelper.ToUnixTimestamp(value.Value).ToString(CultureInfo.InvariantCulture),
            _ => throw new ArgumentOutOfRangeException(nameof(format), format, null),
        };
    }

}
