namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Attendance;

/// <summary>A user's attendance on a day.</summary>
public enum AttendanceStatus
{
    Active,
    Absent,
    NoData
}
