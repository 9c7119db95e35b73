/*
 * Turns per-date work summaries for a single group into one row per calendar day from fromDate to
 * toDate, optionally limited to chosen weekdays. Each row carries the day's start time, any
 * matching work-free day, a weekend flag from the range service, and the summed work time of that
 * date if it had activity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.General.Models;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.ManicTime.Server.WorkFreeDays;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.TotalHours
{
    public class TotalHoursDetailsViewModel
    {
        public DateTime Date { get; set; }
        public int? TotalWorkTime { get; set; }
        public WorkFreeDayModel WorkFreeDay { get; set; }
        /// <summary>
        /// True only when a matching work-free day was found for this row's date.
        /// </summary>
        public bool IsWorkFreeDay => WorkFreeDay != null;
        public bool IsWeekend { get; set; }

        public static TotalHoursDetailsViewModel[] CreateFromResult (Date fromDate, Date toDate, RangeService rangeService, DayOfWeek[] daysOfWeek, WorkFreeDay[] workFreeDays, Dictionary<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>> groupedDayWorkSummaries)
        {
            // Single throws unless the dictionary holds exactly one group; only dates where at
            // least one summary has positive active time are kept, so a date with work time but no
            // active time gets a null total below.
            var activeDaySummary = groupedDayWorkSummaries.Single().Value
                .Where(a => a.Value.Any(c => c.ActiveTime > TimeSpanSeconds.Zero))
                .ToArray();
            
            var toReturn = fromDate.Through(toDate)
                .Where(a =>
                {
                    var d = a;
                    // A null weekday filter keeps every date in the range.
                    return daysOfWeek == null || daysOfWeek.Any(c => c == d.DayOfWeek);
                })
                .Select(a =>
                {
                    var d = a;
                    return new TotalHoursDetailsViewModel
                    {
                        Date = d.StartDateTime(),
                        WorkFreeDay = WorkFreeDayModel.Create(workFreeDays.FirstOrDefault(i => i.Date.ToDate() == d)),
                        IsWeekend = rangeService.IsWeekend(d),
                        TotalWorkTime = !activeDaySummary.Any(s => s.Key == d.ToDateOnly()) 
                            ? null : 
                            (int?)activeDaySummary.Where(t => t.Key == d.ToDateOnly()).Sum(u => u.Value.Sum(c => c.WorkTime)),

                    };
                })
            .ToArray();

            return toReturn;
        }
    }
}
