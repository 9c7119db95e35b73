using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Dashboard;

/// <summary>Each group's worked days of a range.</summary>
public class ActiveDaysResult
{
    public ActiveDaysGroupViewModel[] Groups { get; init; }

    public Date FromDate { get; init; }

    public Date ToDate { get; init; }
}
