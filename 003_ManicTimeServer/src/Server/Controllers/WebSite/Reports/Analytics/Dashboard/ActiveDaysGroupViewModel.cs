using Oblatix.ManicTime.Shared.Reporting.ReportQueries.ActiveTime;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Dashboard;

/// <summary>
/// A group's worked days of a range: the work days and the work-free days it was active on, the work days from its
/// first activity (or the range's start) to the range's end, and whether it was active before the range's end.
/// </summary>
public class ActiveDaysGroupViewModel
{
    public ActiveDaysGroupViewModel(GetActiveTimeGroup group)
    {
        GroupId = group.GroupId;
    }

    public string GroupId { get; }

    public DateTime? FirstActivityDate { get; set; }

    public GetActiveTimeDay[] WorkedWorkDays { get; set; }

    public GetActiveTimeDay[] WorkedWorkFreeDays { get; set; }

    public DateTime[] AllWorkDays { get; set; }

    public bool WasEverActiveBeforeRange { get; set; }
}
