using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport;

/// <summary>Waits for a timeline's report to take in its changes up to a change id.</summary>
public class ReportService
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(100);

    private readonly EntityReportDatabase _entityReportDatabase;

    public ReportService(EntityReportDatabase entityReportDatabase)
    {
        _entityReportDatabase = entityReportDatabase;
    }

    /// <summary>
    /// The report once it holds the change (or a later change log replaced the one the change is of); after the timeout
    /// the report as it is, or null when the timeline has none.
    /// </summary>
    public async Task<EntityReport> WaitForReportAsync(string reportName, string publishKey, RandomSequence changeId, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            var report = await _entityReportDatabase.GetReportAsync(publishKey, cancellationToken).ConfigureAwait(false);
            if (report != null && (report.LastChangeId.Random != changeId.Random || report.LastChangeId.Sequence >= changeId.Sequence))
                return report;
            if (DateTime.UtcNow >= deadline)
            {
                ApplicationLog.WriteInfo($"{reportName} report of {publishKey} does not hold change {changeId} yet.");
                return report;
            }
            await Task.Delay(PollInterval, cancellationToken).ConfigureAwait(false);
        }
    }
}
