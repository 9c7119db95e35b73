using Oblatix.ManicTime.Shared.DataExport.File;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Tags;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Shared.DataExport.Exporter;

/// <summary>
/// Writes activities as rows of a table: start, end, duration (seconds), then tags, notes and billable of tag activities, or
/// the group (application, document...) and the activity's name of others; and the device. Closing it finishes the file.
/// </summary>
public sealed class ActivityExporter : IAsyncDisposable
{
    // the rows of an Excel sheet
    private const int ExcelMaxRows = 1048576;

    private readonly IFileDataExporter _exporter;
    private readonly string _timelineType;
    private readonly bool _isTagTimeline;
    private readonly bool _includeDevice;
    private readonly int _maxRows;
    private int _rows;

    public ActivityExporter(IFileDataExporter exporter, ExportType exportType, string timelineType, string baseTypeName, bool includeDevice)
    {
        _exporter = exporter;
        _timelineType = timelineType;
        _isTagTimeline = baseTypeName == ChangeLogSchemas.GroupList.Type.Name;
        _includeDevice = includeDevice;
        _maxRows = exportType is ExportType.Excel or ExportType.ExcelXml ? ExcelMaxRows : int.MaxValue;
    }

    public Task ExportHeaderAsync(CancellationToken cancellationToken)
    {
        var columns = _isTagTimeline
            ? new[] { "Start", "End", "Duration", "Tags", "Notes", "Billable" }
            : new[] { "Start", "End", "Duration", ChangeLogSchemas.GetDisplayName(_timelineType) ?? _timelineType, "Name" };
        return WriteAsync(_includeDevice ? columns.Append("Device").ToArray() : columns, cancellationToken);
    }

    /// <summary>Writes the activity cut to [from, to); false when the file can take no more rows (the activity is not written).</summary>
    public async Task<bool> ExportActivityAsync(ActivityReportActivity activity, string deviceName, DateTime? from, DateTime? to, CancellationToken cancellationToken)
    {
        if (_rows >= _maxRows)
            return false;

        var start = from != null && activity.StartTime.DateTime < from ? from.Value : activity.StartTime.DateTime;
        var end = to != null && activity.EndTime.DateTime > to ? to.Value : activity.EndTime.DateTime;
        var row = _isTagTimeline
            ? new object[] { start, end, (long)(end - start).TotalSeconds, TagUtil.GetTagCombinationDisplayName(activity.Name), activity.Values?.Get<string>("notes"), activity.IsBillable == true }
            : new object[] { start, end, (long)(end - start).TotalSeconds, activity.Group?.Name, activity.Values?.Get<string>("name") };
        await WriteAsync(_includeDevice ? row.Append(deviceName).ToArray() : row, cancellationToken).ConfigureAwait(false);
        return true;
    }

    public async ValueTask DisposeAsync()
    {
        await _exporter.CloseAsync(CancellationToken.None).ConfigureAwait(false);
        _exporter.Dispose();
    }

    private Task WriteAsync(object[] row, CancellationToken cancellationToken)
    {
        _rows++;
        return _exporter.WriteLineAsync(row, cancellationToken);
    }
}
