using Oblatix.ManicTime.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Usage;

/// <summary>
/// The usage chart: for each hour of the (shifted) day, from the start to the end interval (in hours since the
/// day's start; the whole day when not given), the average active seconds of the days with activity.
/// </summary>
public class UsageChartData
{
    public int[] Hours { get; set; }

    public int[] ActiveTimes { get; set; }

    public static UsageChartData CreateFromResult(DayStartShift dayStartShift, int? startInterval, int? endInterval,
        Dictionary<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>> groupedDayWorkSummaries)
    {
        var days = groupedDayWorkSummaries.SelectMany(g => g.Value.Values).SelectMany(s => s).Where(s => s.ActiveTime > TimeSpanSeconds.Zero).ToArray();
        var hours = Enumerable.Range(startInterval ?? 0, (endInterval ?? 24) - (startInterval ?? 0)).ToArray();
        return new UsageChartData
        {
            Hours = hours.Select(h => (h + dayStartShift.Hours) % 24).ToArray(),
            ActiveTimes = hours.Select(h => days.Length == 0 ? 0 : (int)(days.Sum(d => ActiveSecondsInHour(d.ActiveTimes, h, dayStartShift)) / days.Length)).ToArray()
        };
    }

    private static long ActiveSecondsInHour(TimeOnlyInterval[] activeTimes, int hour, DayStartShift dayStartShift) =>
        activeTimes.Sum(a =>
        {
            var start = a.Start.ElapsedSinceDayStart(dayStartShift);
            var end = TimeOnlyInterval.ElapsedEnd(a.End, a.Start, dayStartShift);
            return Math.Max(0, Math.Min(end, (hour + 1) * 3600L) - Math.Max(start, hour * 3600L));
        });
}
