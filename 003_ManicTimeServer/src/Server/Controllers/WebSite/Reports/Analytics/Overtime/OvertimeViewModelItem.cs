namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Overtime;

/// <summary>A group's work time against its expected work time.</summary>
public class OvertimeViewModelItem
{
    public string GroupId { get; set; }
    public string GroupName { get; set; }
    public int? WorkTime { get; set; }
    public int? ExpectedWorkTime { get; set; }
    public int? Overtime { get; set; }
}
