/*
 * Builds the usage view model from day work summaries keyed first by group and then by date.
 * Averages are taken over the group-day entries with any active time. Grid and chart data come
 * from the full grouped input, and details are added only on request.
 */
using Oblatix.ManicTime.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Time;
using System.Collections.Generic;
using System.Linq;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Usage;

public class UsageViewModel
{
    public int? AverageActiveTime { get; set; }
    public int? AverageAwayTime { get; set; }
    public double? AvgInterruptions { get; set; }
    public UsageGridData UsageGridData { get; set; }
    public UsageChartData UsageChartData { get; set; }
    public UsageDetailsGridData UsageDetailsGridData { get; set; }

    public static UsageViewModel CreateFromResult(Date fromDate, Date toDate, bool includeDetails, DayStartShift shiftDayStart, RangeService rangeService, System.DayOfWeek[]? daysOfWeek, Dictionary<DayWorkSummaryGroup, Dictionary<System.DateOnly, GroupDayWorkSummary[]>> groupedDayWorkSummaries)
    {
        var usageGridData = UsageGridData.CreateFromResult(groupedDayWorkSummaries);
        
        // Flattens every group's date entries and keeps only those where some summary has
        // ActiveTime above zero. For example, two groups with three dates each, one of them idle,
        // give five entries, so idle days don't lower the averages.
        var usageSummariesArray = groupedDayWorkSummaries
            .SelectMany(a => a.Value
                .Where(d => d.Value.Any(c => c.ActiveTime > TimeSpanSeconds.Zero)))
            .ToArray();

        return new UsageViewModel
        {
            AvgInterruptions = !usageSummariesArray.Any() ? null : usageSummariesArray.Sum(a => a.Value.Sum(c => c.ActiveTimes!.GetNumberOfInterruptions())) / (double)usageSummariesArray.Length,
            AverageAwayTime = !usageSummariesArray.Any() ? null : (int)(long)usageSummariesArray.Sum(a => (TimeSpanSeconds?)a.Value.Sum(c => (TimeSpanSeconds?)c.AwayTime)) / usageSummariesArray.Length,
            AverageActiveTime = !usageSummariesArray.Any() ? null : (int)(long)usageSummariesArray.Sum(a => (TimeSpanSeconds?)a.Value.Sum(c => (TimeSpanSeconds?)c.ActiveTime)) / usageSummariesArray.Length,
            UsageGridData = usageGridData,
            UsageChartData = UsageChartData.CreateFromResult(shiftDayStart, startInterval: null, endInterval: null, groupedDayWorkSummaries),
            UsageDetailsGridData = includeDetails
                ? UsageDetailsGridData.CreateFromResult(fromDate, toDate, rangeService, daysOfWeek, groupedDayWorkSummaries)
                : null
        };
    }
}
