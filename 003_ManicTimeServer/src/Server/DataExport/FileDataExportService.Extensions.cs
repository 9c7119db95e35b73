/*
 * Turns an async sequence of rows into an in-memory export file and returns it as an MVC file
 * result. An exporter is opened over a MemoryStream, every row is written in enumeration order,
 * the exporter is closed, and the stream is rewound before being wrapped in a FileStreamResult.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.DataExport;
using Oblatix.ManicTime.Shared.DataExport.File;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.DataExport;

public static class FileDataExportServiceExtensions
{
    public static async Task<FileStreamResult> GetExportFileAsync(
        this FileDataExportService fileDataExportService,
        IAsyncEnumerable<object?[]> table,
        ExportType exportType,
        ExportDataSettings exportSettings,
        CancellationToken cancellationToken)
    {
        MemoryStream returnStream = new();

        using IFileDataExporter exporter = await fileDataExportService.OpenAsync(returnStream, exportType, exportSettings, overwrite: true, cancellationToken).ConfigureAwait(false);
        // WithCancellation passes the token to the row enumerator, so cancelling stops the row
        // source as well as the writes.
        await foreach (object?[] row in table.WithCancellation(cancellationToken))
        {
            await exporter.WriteLineAsync(row, cancellationToken);
        }

        await exporter.CloseAsync(cancellationToken);

        // After writing, the MemoryStream sits at its end, so without rewinding the result would
        // send an empty body; the stream is not disposed here because the result reads it later.
        returnStream.Position = 0;
        FileStreamResult result = new(returnStream, "application/octet-stream");
        return result;
    }
}
