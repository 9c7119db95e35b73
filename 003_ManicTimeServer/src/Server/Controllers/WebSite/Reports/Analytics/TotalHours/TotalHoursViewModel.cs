/*
 * Builds one total row per group from its per-date work summaries. For each group, a date counts
 * when the range service calls it a work day or any summary on it shows positive active time. The
 * summaries of the kept dates are flattened, and their summed work time and their count become the
 * group's totals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.TotalHours
{
    public class TotalHoursViewModel
    {
        public string GroupId { get; set; }
        public string GroupName { get; set; }
        public int? TotalWorkTime { get; set; }
        public int? TotalWorkDays { get; set; }
        
        public static TotalHoursViewModel[] CreateFromResult(RangeService rangeService, Dictionary<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>> groupedDayWorkSummaries)
        {
            var toReturn = groupedDayWorkSummaries
                .Select(a =>
                {
                    TotalHoursViewModel model = new TotalHoursViewModel
                    {
                        GroupId = a.Key.GroupId,
                        GroupName = a.Key.Name,
                    };

                    // A weekend date with zero active time is dropped, while a weekend date with
                    // any activity is kept.
                    var workDays = a.Value
                        .Where(f => rangeService.IsWorkDay(f.Key) || f.Value.Any(c => c.ActiveTime > TimeSpanSeconds.Zero))
                        .SelectMany(g => g.Value)
                        .ToArray();

                    if (workDays.Any())
                    {
                        // The sum is accumulated as long so the adding itself stays in range; the
                        // total is then narrowed to int.
                        model.TotalWorkTime = (int)workDays.Sum(i => (long)i.WorkTime);
                        // This counts flattened summary entries, not distinct dates, so a date
                        // with two summaries adds two.
                        model.TotalWorkDays = workDays.Length;
                        
                        return model;
                    }

                    // When no date was kept, both totals stay null rather than zero.
                    return model;
                })
                .ToArray();

            return toReturn;
        }
    }
}
