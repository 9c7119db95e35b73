using Oblatix.ManicTime.Shared.DataExport.Formatting;

namespace Oblatix.ManicTime.Shared.DataExport.PlainText;

/// <summary>A table as tab-separated text, as spreadsheets take it from the clipboard.</summary>
public static class TsvPlainTextDataExporter
{
    public static string Format(object?[][] table, ExportDataSettings settings)
    {
        return string.Join("\r\n", table.Select(row => ExportValueFormatHelper.FormatLine(row, "\t", settings, autoDetectDates: true)));
    }
}
