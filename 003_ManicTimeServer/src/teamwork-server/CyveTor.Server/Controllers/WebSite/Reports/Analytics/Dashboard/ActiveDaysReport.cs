/*
 * Builds the dashboard's per-group active-days report by merging active time over a date range
 * with each group's first recorded activity. The string overload parses its inputs and delegates
 * to the typed overload. That overload builds one report query, runs the active-time report and
 * then the last-active-time report, and passes both results with a fresh range service to
 * CombineReports. CombineReports keeps only groups that have a first activity time. It splits
 * their active days into work and work-free days and counts the work days available since activity
 * began.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Reporting.ReportQueries.ActiveTime;
using Oblatix.ManicTime.Server.Reporting.ReportQueries.Work;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.ActiveTime;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.LastActiveTime;
using AnalyticsService = Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Shared.AnalyticsService;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Dashboard
{
    public class ActiveDaysReport
    {
        private readonly AnalyticsService _analyticsService;
        private readonly ActiveTimeReports _activeTimeReports;
        private readonly LastActiveTimeReport _lastActiveTimeReport;
        private readonly RangeServiceProvider _rangeServiceProvider;

        public ActiveDaysReport(AnalyticsService analyticsService, ActiveTimeReports activeTimeReports, LastActiveTimeReport lastActiveTimeReport, RangeServiceProvider rangeServiceProvider)
        {
            _analyticsService = analyticsService;
            _activeTimeReports = activeTimeReports;
            _lastActiveTimeReport = lastActiveTimeReport;
            _rangeServiceProvider = rangeServiceProvider;
        }
        
        public async Task<ActiveDaysResult> GetAsync(string fromDate, string toDate, int? teamId, string[] userIds, int groupBy, string daysOfWeek, string hoursOfDay, System.Threading.CancellationToken cancellationToken)
        {
            // groupBy is cast straight to GroupByUnit, while the day and hour filters are parsed
            // from strings by AnalyticsService.
            var result = await GetAsync(fromDate.ToDate(), toDate.ToDate(), teamId, userIds, (GroupByUnit) groupBy, AnalyticsService.ParseDaysOfWeek(daysOfWeek), AnalyticsService.ParseHoursOfDay(hoursOfDay), cancellationToken).ConfigureAwait(false);
            return result;
        }

        public async Task<ActiveDaysResult> GetAsync(Date fromDate, Date toDate, int? teamId, string[] userIds, GroupByUnit groupBy, DayOfWeek[] daysOfWeek, int[] hoursOfDay, System.Threading.CancellationToken cancellationToken)
        {
            using (Profiler.Task("ActiveDaysReport.Get"))
            {
                // One range service serves every group in this call, supplying both the work-free
                // day list and the work-day count.
                var rangeService = _rangeServiceProvider.Create();
                // Both reports are built from this single query, so their groups share GroupId
                // values that CombineReports can match on.
                var reportQuery = await _analyticsService.CreateReportQueryAsync(_analyticsService.GetActiveTimeReportGroupTypes(), teamId, userIds, cancellationToken).ConfigureAwait(false);

                var activeTimeQuery = _analyticsService.CreateGetActiveTimeQuery(fromDate, toDate, daysOfWeek, hoursOfDay, groupBy, reportQuery);
                var activeTimeResult = await _activeTimeReports.GetAsync(activeTimeQuery, cancellationToken).ConfigureAwait(false);

                // Unlike the active-time query, this one gets no date range, so a group's first
                // activity may fall before fromDate.
                var lastActiveTimeQuery = _analyticsService.CreateGetLastActiveTimeQuery(groupBy, reportQuery);
                var lastActiveTimeResult = await _lastActiveTimeReport.GetAsync(lastActiveTimeQuery, cancellationToken).ConfigureAwait(false);

                var groups = CombineReports(activeTimeResult, lastActiveTimeResult, rangeService);
                return new ActiveDaysResult() {Groups = groups, FromDate = fromDate, ToDate = toDate};
            }
        }

        private ActiveDaysGroupViewModel[] CombineReports(GetActiveTimeResult activeTimeResult, GetLastActiveTimeGroup[] lastActiveTimeResult, RangeService rangeService)
        {
            using (Profiler.Task("CombineReports"))
            {
                var workFreeDays = rangeService.WorkFreeDays;

                return activeTimeResult.Groups
                .Select(g =>
                {
                    // A group with no matching entry, or with no first active time, yields null
                    // and is removed by the Where below.
                    var ur = lastActiveTimeResult.FirstOrDefault(a => a.GroupId == g.GroupId);
                    if (ur == null || ur.FirstActiveTime == null)
                        return null;

                    var firstActivityDate = new Date(ur.FirstActiveTime.Value);

                    var groupViewModel = new ActiveDaysGroupViewModel(g);
                    groupViewModel.FirstActivityDate = ur.FirstActiveTime;
                    // A day counts as a work day only if it is a weekday and not listed as
                    // work-free; the next line takes exactly the remaining days, so the two arrays
                    // split ActiveDays.
                    groupViewModel.WorkedWorkDays = g.ActiveDays.Where(a => a.Day.IsWeekDay && !workFreeDays.Any(e => e == a.Day)).ToArray();
                    groupViewModel.WorkedWorkFreeDays = g.ActiveDays.Where(a => !a.Day.IsWeekDay || workFreeDays.Any(e => e == a.Day)).ToArray();
                    // Counting starts at the later of the range start and the first activity. For
                    // example, with a range starting on the 1st and first activity on the 10th,
                    // work days are counted from the 10th to ToDate.
                    groupViewModel.AllWorkDays = rangeService.GetWorkDays(activeTimeResult.FromDate > firstActivityDate ? activeTimeResult.FromDate : firstActivityDate, activeTimeResult.ToDate,true);
                    // True only when the first activity is strictly earlier than FromDate.
                    groupViewModel.WasEverActiveBeforeRange = firstActivityDate < activeTimeResult.FromDate;
                    return groupViewModel;
                })
                .Where(a => a != null)
                .ToArray();
            }
        }
    }
}
