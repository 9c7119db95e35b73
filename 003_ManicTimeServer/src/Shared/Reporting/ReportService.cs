using Oblatix.ManicTime.Shared.Reporting.ActivityReport;

namespace Oblatix.ManicTime.Shared.Reporting;

/// <summary>Waits for a timeline's report to take in its changes up to a given one.</summary>
public class ReportService
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(100);

    private readonly EntityReportDatabase _entityReportDatabase;

    public ReportService(EntityReportDatabase entityReportDatabase)
    {
        _entityReportDatabase = entityReportDatabase;
    }

    /// <summary>The timeline's "Activity" report once it holds the change, or as it is when the timeout passes (null: none yet).</summary>
    public async Task<EntityReport> WaitForReportAsync(string reportName, string publishKey, long changeSequence, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            var report = await _entityReportDatabase.GetReportAsync(publishKey, cancellationToken).ConfigureAwait(false);
            if (report?.LastChangeId.Sequence >= changeSequence || DateTime.UtcNow >= deadline)
                return report;
            await Task.Delay(PollInterval, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>As above for a change id; without one the report as it is.</summary>
    public Task<EntityReport> WaitForReportAsync(string reportName, string publishKey, RandomSequence? changeId, TimeSpan timeout, CancellationToken cancellationToken) =>
        changeId == null
            ? _entityReportDatabase.GetReportAsync(publishKey, cancellationToken)
            : WaitForReportAsync(reportName, publishKey, changeId.Value.Sequence, timeout, cancellationToken);
}
