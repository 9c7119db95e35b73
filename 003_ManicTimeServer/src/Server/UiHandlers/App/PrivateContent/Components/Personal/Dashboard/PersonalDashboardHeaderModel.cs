using Oblatix.ManicTime.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.ManicTime.Shared.Intervals;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;

/// <summary>
/// The week of the date, up to the date: the work time, and with expected work hours on, the time expected and the
/// overtime (work time over the expected one).
/// </summary>
public record PersonalDashboardHeaderModel(DateOnly From, DateOnly To, TimeSpanSeconds WorkTime, TimeSpanSeconds? ExpectedWorkTime, TimeSpanSeconds? Overtime)
{
    public static Interval<DateOnly> GetDataDateInterval(DateOnly date, DayOfWeek firstDayOfWeek)
    {
        var weekStart = date.AddDays(-(((int)date.DayOfWeek - (int)firstDayOfWeek + 7) % 7));
        return Interval.Create(weekStart, weekStart.AddDays(6));
    }

    public static PersonalDashboardHeaderModel Create(DateOnly date, DayOfWeek firstDayOfWeek, bool expectedWorkHoursEnabled, DayWorkSummary[] daySummaries)
    {
        var week = GetDataDateInterval(date, firstDayOfWeek);
        var days = daySummaries.Where(d => d.Date >= week.Start && d.Date <= date).ToArray();
        var workTime = new TimeSpanSeconds(days.Sum(d => d.WorkTime.Seconds));
        var expectedWorkTime = new TimeSpanSeconds(days.Sum(d => d.ExpectedWorkTime.Seconds));
        return new PersonalDashboardHeaderModel(week.Start, week.End, workTime,
            expectedWorkHoursEnabled ? expectedWorkTime : null, expectedWorkHoursEnabled ? workTime - expectedWorkTime : null);
    }
}
