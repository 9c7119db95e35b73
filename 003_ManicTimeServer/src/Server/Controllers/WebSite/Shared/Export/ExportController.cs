/*
 * Serves HTTP endpoints that turn a posted table of cells into an Excel file, a CSV file or
 * tab-separated text, using the current export settings. The two file endpoints write through the
 * file export service into an in-memory stream. They close the exporter, rewind the stream and
 * return it as a binary download. The clipboard endpoint formats the text directly.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.DataExport;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DataExport;
using Oblatix.ManicTime.Shared.DataExport.File;
using Oblatix.ManicTime.Shared.DataExport.PlainText;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared.Export
{
public class ExportData
{
/// <summary>
/// Rows of cells from the request body; a cell may be null.
/// </summary>
public object?[][] Table = null!;
}

[Route("ui-api/export")]
public class ExportController : Controller
{
private readonly GlobalAppSettings _appSettings;
private readonly FileDataExportService _fileDataExportService;

public ExportController(
GlobalAppSettings appSettings,
FileDataExportService fileDataExportService)
{
_appSettings = appSettings;
_fileDataExportService = fileDataExportService;
}

[Authorize]
[HttpPost]
[Route("toExcel")]
public async Task<object> ToExcel([FromBody] ExportData exportData, CancellationToken cancellationToken)
{
// Not disposed here: the returned file result owns the stream and writes it to the response.
var stream = new MemoryStream();

// The using block closes the exporter before the stream is rewound and read.
using (var exporter = await _fileDataExportService
.OpenAsync(stream, ExportType.Excel, _appSettings.GetSnapshot().GetExportSettings(), false, cancellationToken)
.ConfigureAwait(false))
{
await exporter.WriteAllLinesAsync(exportData.Table, true, cancellationToken);
}

// Rewinding is required: otherwise the response would start at the end of the stream and send
// nothing.
stream.Position = 0;
return File(stream, "application/octet-stream");
}

[Authorize]
[HttpPost]
[Route("toCsv")]
public async Task<object> ToCsv([FromBody] ExportData exportData, CancellationToken cancellationToken)
{
var stream = new MemoryStream();

using (var exporter = await _fileDataExportService
.OpenAsync(stream, ExportType.Csv, _appSettings.GetSnapshot().GetExportSettings(), true, cancellationToken)
.ConfigureAwait(false))
{
await exporter.WriteAllLinesAsync(exportData.Table, true, cancellationToken);
}

stream.Position = 0;
return File(stream, "application/octet-stream");
}

[Authorize]
[HttpPost]
[Route("toClipboard")]
public string ToClipboard([FromBody] ExportData exportData)
{
// Returns the formatted text as the response body instead of a file.
return TsvPlainTextDataExporter.Format(exportData.Table, _appSettings.GetSnapshot().GetExportSettings());
}
}
}
