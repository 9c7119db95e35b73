/*
 * Turns timesheet options and a date interval into an exported temp file and returns its path, or
 * null when no report comes back. It takes one settings snapshot and builds the generator
 * parameters from it. It then reshapes the header row and the note cells, and writes every row
 * through the file export service.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.TimeSheet;
using Oblatix.ManicTime.Server.DataExport;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DataExport;
using Oblatix.ManicTime.Shared.DataExport.File;
using Oblatix.ManicTime.Shared.DayStartShifting;
using Oblatix.ManicTime.Shared.Intervals;

namespace Oblatix.ManicTime.Server.Timesheets.EmailReports;

public class TimesheetReportFileGenerator
{
    private readonly TempFileHandler _tempFileHandler;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly TimesheetReportGenerator _timesheetReportGenerator;
    private readonly FileDataExportService _fileDataExportService;

    public TimesheetReportFileGenerator(
        TempFileHandler tempFileHandler,
        GlobalAppSettings globalAppSettings,
        TimesheetReportGenerator timesheetReportGenerator,
        FileDataExportService fileDataExportService)
    {
        _tempFileHandler = tempFileHandler;
        _globalAppSettings = globalAppSettings;
        _timesheetReportGenerator = timesheetReportGenerator;
        _fileDataExportService = fileDataExportService;
    }

    public async Task<string> CreateTempReportFile(TimesheetParameters timesheet, Interval<DateOnly> interval,
        ExportType exportType, CancellationToken cancellationToken)
    {
        // One snapshot supplies the day start shift, the first day of week and the export
        // settings, so they stay consistent within a single file.
        var settings = _globalAppSettings.GetSnapshot();

        var parameters = new GenerateTimesheetParameters(timesheet.DataSources, timesheet.GroupBy, timesheet.TotalBy, timesheet.IncludeNotes, timesheet.Rounding, timesheet.Filter, timesheet.OnlyBillable, interval.Start, interval.End, settings.GetDayStartShift(), settings.GetGeneralFirstDayOfWeek());
        var timesheetReport = await _timesheetReportGenerator.GenerateAsync(parameters, cancellationToken).ConfigureAwait(false);

        // A null report yields null, and no file is created.
        if (timesheetReport is null)
        {
            return null;
        }

        // Replaces each header cell with the value of the first property that reflection finds on
        // it, so the header holds plain values instead of column objects.
        timesheetReport[0] = timesheetReport[0].Select(a => a.GetType().GetProperties()[0].GetValue(a)).ToArray();

        if (timesheet.IncludeNotes)
        {
            // Every row, header included, is checked. Only a last cell that is a string array is
            // joined with newlines, so ["a","b"] becomes "a\nb".
            foreach (var row in timesheetReport)
            {
                var cell = row[^1];
                if (cell.GetType() == typeof(string[]))
                {
                    row[^1] = string.Join('\n', cell as string[] ?? Array.Empty<string>());
                }
            }
        }

        _tempFileHandler.EnsureTempDirectoryExists();
        // A fresh GUID name keeps reports apart. ExcelXml gets .xlsx and any other export type
        // gets .csv.
        var fileName =
            _tempFileHandler.GetFullPath($"{Guid.NewGuid()}.{(exportType == ExportType.ExcelXml ? "xlsx" : "csv")}");

        using var exporter = await _fileDataExportService
            .OpenAsync(fileName, exportType, settings.GetExportSettings(), cancellationToken)
            .ConfigureAwait(false);
        // Dates are not auto-detected, so cells are written as the report holds them.
        await exporter.WriteAllLinesAsync(timesheetReport, autoDetectDates: false, cancellationToken)
            .ConfigureAwait(false);
        // Closed before returning so the file is complete when its path is handed out; the using
        // still disposes the exporter afterwards.
        await exporter.CloseAsync(cancellationToken).ConfigureAwait(false);
        return fileName;
    }
}
