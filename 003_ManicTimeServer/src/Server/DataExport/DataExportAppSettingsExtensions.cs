/*
 * Builds export settings from a global app settings snapshot. It copies ExportDataSettings.Default
 * and overrides the date-time format, CSV delimiter, decimal separator, hour format and date
 * format from the snapshot, leaving every other field at its default.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DataExport;
using Oblatix.ManicTime.Shared.Display;

namespace Oblatix.ManicTime.Server.DataExport;

public static class DataExportAppSettingsExtensions
{
    public static ExportDataSettings GetExportSettings(this IGlobalAppSettingsSnapshot snapshot)
    {
        // The with-expression produces a copy, so the shared Default value itself is left
        // unchanged.
        var settings = ExportDataSettings.Default with
        {
            DateTimeFormatType = snapshot.GetExportDateTimeFormat(),
            CsvDelimiter = snapshot.GetExportCsvDelimiter(),
            CustomDecimalSeparator = snapshot.GetDisplayDecimalSeparator(),
            DisplayHourFormat = snapshot.GetDisplayHourFormat(),
            CustomSystemDateFormat = snapshot.GetDisplayDateFormat(),
        };
        return settings;
    }
}
