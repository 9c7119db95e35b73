using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Oblatix.ManicTime.Shared.Display;

namespace Oblatix.ManicTime.Shared.DataExport.Formatting;

/// <summary>How the exporters read a table's values and write them as text.</summary>
public static class ExportValueFormatHelper
{
    private const string SystemDateFormat = "yyyy-MM-dd";

    private static readonly Regex IsoDate = new(@"^\d{4}-\d{2}-\d{2}([T ]\d{2}:\d{2}(:\d{2}(\.\d+)?)?Z?)?$", RegexOptions.CultureInvariant);

    /// <summary>Seconds since 1970-01-01 UTC; a time of unspecified kind is taken as UTC.</summary>
    public static long ToUnixTimestamp(DateTime value)
    {
        var utc = value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : value;
        return (long)Math.Floor((utc - DateTime.UnixEpoch).TotalSeconds);
    }

    /// <summary>
    /// The value as the exporters write it: JSON values (a table posted by the web UI) as string, number or bool,
    /// dates as DateTime, and with <paramref name="autoDetectDates"/> ISO date strings as DateTime.
    /// </summary>
    public static object? ToExportValue(object? value, bool autoDetectDates)
    {
        switch (value)
        {
            case JsonElement element:
                return ToExportValue(FromJson(element), autoDetectDates);
            case string text when autoDetectDates && IsoDate.IsMatch(text) && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var date):
                return date;
            case DateOnly date:
                return date.ToDateTime(TimeOnly.MinValue);
            default:
                return value;
        }
    }

    /// <summary>The value as text: dates in the export date format, fractions with the decimal separator of the settings.</summary>
    public static string FormatValue(object? value, ExportDataSettings settings, bool autoDetectDates)
    {
        var exportValue = ToExportValue(value, autoDetectDates);
        return exportValue switch
        {
            null => string.Empty,
            string text => text,
            DateTime dateTime => FormatDateTime(dateTime, settings),
            double or float or decimal => FormatFraction((IFormattable)exportValue, settings),
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => exportValue.ToString() ?? string.Empty,
        };
    }

    /// <summary>One row as a line of delimited text; a value holding the delimiter, a quote or a line break is quoted.</summary>
    public static string FormatLine(object?[] row, string delimiter, ExportDataSettings settings, bool autoDetectDates)
    {
        var line = new StringBuilder();
        for (var i = 0; i < row.Length; i++)
        {
            if (i > 0)
            {
                line.Append(delimiter);
            }

            var text = FormatValue(row[i], settings, autoDetectDates);
            if (text.Contains(delimiter) || text.IndexOfAny(['"', '\r', '\n']) >= 0)
            {
                text = "\"" + text.Replace("\"", "\"\"") + "\"";
            }

            line.Append(text);
        }

        return line.ToString();
    }

    /// <summary>The .NET format of a date: yyyy-MM-dd, or the custom one of the settings.</summary>
    public static string GetDateFormat(ExportDataSettings settings)
    {
        return settings.DateTimeFormatType == ExportDateTimeFormat.SystemCustom && !string.IsNullOrEmpty(settings.CustomSystemDateFormat)
            ? settings.CustomSystemDateFormat
            : SystemDateFormat;
    }

    /// <summary>The .NET format of a time of day, in 24 or 12 hours.</summary>
    public static string GetTimeFormat(ExportDataSettings settings)
    {
        return settings.DisplayHourFormat == DisplayHourFormat.Format24 ? "HH:mm:ss" : "hh:mm:ss tt";
    }

    private static string FormatDateTime(DateTime value, ExportDataSettings settings)
    {
        if (settings.DateTimeFormatType == ExportDateTimeFormat.UnixTimestamp)
        {
            return ToUnixTimestamp(value).ToString(CultureInfo.InvariantCulture);
        }

        var format = value.TimeOfDay == TimeSpan.Zero ? GetDateFormat(settings) : GetDateFormat(settings) + " " + GetTimeFormat(settings);
        return value.ToString(format, CultureInfo.InvariantCulture);
    }

    private static string FormatFraction(IFormattable value, ExportDataSettings settings)
    {
        var text = value.ToString(null, CultureInfo.InvariantCulture);
        return string.IsNullOrEmpty(settings.CustomDecimalSeparator) ? text : text.Replace(".", settings.CustomDecimalSeparator);
    }

    private static object? FromJson(JsonElement element)
    {
        return element.ValueKind switch
        {
            JsonValueKind.String => element.GetString(),
            JsonValueKind.Number => element.TryGetInt64(out var number) ? number : element.GetDouble(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Null or JsonValueKind.Undefined => null,
            _ => element.GetRawText(),
        };
    }
}
