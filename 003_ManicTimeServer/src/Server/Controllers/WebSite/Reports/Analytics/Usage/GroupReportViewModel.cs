namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Usage;

/// <summary>A group of a top-groups report: its name and its share of all the report's time.</summary>
public class GroupReportViewModel
{
    public string DisplayName { get; init; }

    /// <summary>0 to 1.</summary>
    public double HourPercentage { get; init; }
}
