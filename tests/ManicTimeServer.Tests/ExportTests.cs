/*
 * Posts one small table to the Excel, CSV and clipboard export endpoints and checks the exact
 * output. The first test uses default settings. The second changes global settings and checks that
 * they reshape delimiters, decimals, dates and times. Date strings come back as real Excel dates,
 * or as reformatted text in the text exports.
 */
using System.Net;
using ClosedXML.Excel;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DataExport;
using Oblatix.ManicTime.Shared.Display;

namespace ManicTimeServer.Tests;

public class ExportTests
{
    /// <summary>
    /// Shared input: a header row, a row with a date-only string and a fractional number, and a row
    /// whose name has a semicolon and quotes and whose date has a time.
    /// </summary>
    private static readonly object[][] Table =
    [
        ["Name", "Date", "Hours"],
        ["Ann", "2024-03-05", 7.5],
        ["Bob; \"B\"", "2024-03-05T13:30:00", 8],
    ];

    [Fact]
    public async Task AGridIsExportedToExcelCsvAndTheClipboard()
    {
        using var server = await ClientApi.StartSignedInAsync();

        var excel = await server.PostJsonAsync("ui-api/export/toExcel", new { table = Table });
        Assert.Equal(HttpStatusCode.OK, excel.StatusCode);
        using (var workbook = new XLWorkbook(await excel.Content.ReadAsStreamAsync()))
        {
            var sheet = workbook.Worksheet(1);
            Assert.Equal("Name", sheet.Cell("A1").GetText());
            Assert.Equal(new DateTime(2024, 3, 5), sheet.Cell("B2").GetDateTime());
            Assert.Equal(7.5, sheet.Cell("C2").GetDouble());
            Assert.Equal(new DateTime(2024, 3, 5, 13, 30, 0), sheet.Cell("B3").GetDateTime());
        }

        var csv = await server.PostJsonAsync("ui-api/export/toCsv", new { table = Table });
        // The name field is quoted with its inner quotes doubled. The ISO "T" becomes a space, and
        // every row, including the last, ends in CRLF.
        Assert.Equal("Name,Date,Hours\r\nAnn,2024-03-05,7.5\r\n\"Bob; \"\"B\"\"\",2024-03-05 13:30:00,8\r\n", await csv.Content.ReadAsStringAsync());

        var clipboard = await server.PostJsonAsync("ui-api/export/toClipboard", new { table = Table });
        // Same quoting as CSV but tab-separated, and unlike CSV the last row has no trailing line
        // break.
        Assert.Equal("Name\tDate\tHours\r\nAnn\t2024-03-05\t7.5\r\n\"Bob; \"\"B\"\"\"\t2024-03-05 13:30:00\t8", await clipboard.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task ExportsHonourTheDelimiterDecimalSeparatorAndDateFormatSettings()
    {
        using var server = await ClientApi.StartSignedInAsync();
        // Settings are committed before any export request, and they stay in force for the rest of
        // the test.
        using (var updater = await server.AppSettings.GetUpdaterForGlobalScopeAsync())
        {
            updater.Update("export.csvDelimiter", ";");
            updater.Update("export.dateTimeFormat", ExportDateTimeFormat.SystemCustom);
            updater.Update("display.dateFormat", "dd.MM.yyyy");
            updater.Update("display.decimalSeparator", ",");
            updater.Update("display.hourFormat", DisplayHourFormat.Format12);
            await updater.CommitAsync();
        }

        var csv = await server.PostJsonAsync("ui-api/export/toCsv", new { table = Table });
        // The delimiter is now ";", the name field is still quoted, dates follow dd.MM.yyyy, and
        // the 12-hour setting turns 13:30 into 01:30:00 PM.
        Assert.Equal("Name;Date;Hours\r\nAnn;05.03.2024;7,5\r\n\"Bob; \"\"B\"\"\";05.03.2024 01:30:00 PM;8\r\n", await csv.Content.ReadAsStringAsync());

        // Only the date-time format changes here; the decimal separator "," set above still
        // applies, giving 7,5.
        using (var updater = await server.AppSettings.GetUpdaterForGlobalScopeAsync())
        {
            updater.Update("export.dateTimeFormat", ExportDateTimeFormat.UnixTimestamp);
            await updater.CommitAsync();
        }

        var clipboard = await server.PostJsonAsync("ui-api/export/toClipboard", new { table = Table });
        // 1709596800 is 2024-03-05 00:00 counted as UTC; 1709645400 is 48600 seconds, that is 13.5
        // hours, later.
        Assert.Equal("Name\tDate\tHours\r\nAnn\t1709596800\t7,5\r\n\"Bob; \"\"B\"\"\"\t1709645400\t8", await clipboard.Content.ReadAsStringAsync());
    }
}
