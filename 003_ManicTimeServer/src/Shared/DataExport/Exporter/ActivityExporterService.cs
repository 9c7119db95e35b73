using Oblatix.ManicTime.Shared.DataExport.File;

namespace Oblatix.ManicTime.Shared.DataExport.Exporter;

/// <summary>Opens an exporter of timeline activities to a file.</summary>
public class ActivityExporterService
{
    private readonly FileDataExportService _fileDataExportService;

    public ActivityExporterService(FileDataExportService fileDataExportService)
    {
        _fileDataExportService = fileDataExportService;
    }

    /// <summary>
    /// An exporter of activities of timelines of the type: with tags (a base type of group lists) or with groups (applications,
    /// documents...); with <paramref name="includeDevice"/> a column names each activity's device.
    /// </summary>
    public async Task<ActivityExporter> OpenAsync(ExportDataSettings settings, string fileName, ExportType exportType, string timelineType, string baseTypeName,
        bool includeDevice, CancellationToken cancellationToken)
    {
        var exporter = await _fileDataExportService.OpenAsync(fileName, exportType, settings, cancellationToken).ConfigureAwait(false);
        return new ActivityExporter(exporter, exportType, timelineType, baseTypeName, includeDevice);
    }
}
