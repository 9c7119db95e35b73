namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;

public interface IActivityReader
{
    IAsyncEnumerable<ActivityReportActivity> GetAsync(GetActivitiesQuery query, CancellationToken cancellationToken);
}
