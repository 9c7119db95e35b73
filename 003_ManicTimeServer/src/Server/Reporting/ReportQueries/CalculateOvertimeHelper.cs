namespace Oblatix.ManicTime.Server.Reporting.ReportQueries;

public static class CalculateOvertimeHelper
{
    /// <summary>
    /// The range's last day to count overtime on: today's work is not done, so a range that holds today ends the
    /// day before. The flag tells that today is the range's first day, and so there is no day to count.
    /// </summary>
    public static (DateOnly toDate, bool isTodayFirstDayInRange) CalculateToDateRangeForOvertime(DateOnly from, DateOnly to, DateOnly today) =>
        today >= from && today <= to
            ? (today == from ? from : today.AddDays(-1), today == from)
            : (to, false);
}
