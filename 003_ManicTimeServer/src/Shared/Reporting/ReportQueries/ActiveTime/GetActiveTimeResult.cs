/*
 * The groups' active days for the query's dates, From through To.
 */
namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries.ActiveTime;

public class GetActiveTimeResult
{
    public GetActiveTimeGroup[] Groups { get; init; }

    public Date FromDate { get; init; }

    public Date ToDate { get; init; }
}
