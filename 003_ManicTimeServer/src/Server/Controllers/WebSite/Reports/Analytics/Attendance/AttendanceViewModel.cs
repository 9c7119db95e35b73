/*
 * Builds an attendance report model whose header holds totals summed from the given rows. The
 * header is computed once, at construction, so replacing Items later leaves it stale. A second
 * header constructor derives the same totals from per-day detail rows instead.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Attendance;

public class AttendanceViewModel
{
    public AttendanceViewModel(AttendanceViewModelItem[] items)
    {
        Items = items;
        Header = new AttendanceViewModelHeader(items);
    }

    public AttendanceViewModelItem[] Items { get; set; }

    public AttendanceViewModelHeader Header { get; set; }
}

public class AttendanceViewModelHeader
{
    public AttendanceViewModelHeader(AttendanceViewModelItem[] items)
    {
        TotalWorkdays = items.Sum(a => a.TotalWorkdayCount);
        TotalActiveWorkdays = items.Sum(a => a.ActiveWorkdayCount);
        TotalAbsentWorkdays = items.Sum(a => a.AbsentWorkdayCount);
        TotalActiveWorkFreeDays = items.Sum(a => a.ActiveWorkFreeDayCount);
        TotalLeaveDays = items.Sum(a => a.LeaveWorkdaysCount);
    }

    public AttendanceViewModelHeader(AttendanceDetailsViewModelItem[] items)
    {
        // Each user entry on a regular workday counts once, whatever its status and even when
        // null.
        TotalWorkdays = items.Sum(a =>
            a.Users.Count(c => a is { IsWeekend: false, WorkFreeDay: null }));

        TotalActiveWorkdays =
            items.Sum(a => a.Users.Count(c => c?.AttendanceStatus == AttendanceStatus.Active && a is { IsWeekend: false, WorkFreeDay: null }));

        TotalAbsentWorkdays = items.Sum(a => a.Users
            .Count(c => c?.AttendanceStatus == AttendanceStatus.Absent && a is { IsWeekend: false, WorkFreeDay: null }));

        // Weekends and work-free days add only their active users, and a null Users list adds
        // zero.
        TotalActiveWorkFreeDays = items.Sum(a => a.IsWeekend || a.WorkFreeDay is not null
            ? a.Users?.Count(c => c?.AttendanceStatus == AttendanceStatus.Active) ?? 0
            : 0);

        TotalLeaveDays = items
            .Where(a => a is { IsWeekend: false, WorkFreeDay: null })
            .Sum(a =>
                a.LeaveTypesWithUsers?.Sum(d => d.Usernames?.Length ?? 0) ?? 0);
    }

    public int TotalWorkdays { get; set; }
    public int TotalActiveWorkdays { get; set; }
    public int TotalAbsentWorkdays { get; set; }
    public int TotalActiveWorkFreeDays { get; set; }
    public int TotalLeaveDays { get; set; }

    public double? PercentWorkdaysWorked =>
        TotalWorkdays > 0 ? (double)TotalActiveWorkdays / TotalWorkdays * 100 : null;
}
