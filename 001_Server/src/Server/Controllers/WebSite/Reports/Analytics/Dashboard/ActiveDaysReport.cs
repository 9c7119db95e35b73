/*
 * Builds the per-group active-days breakdown for the analytics dashboard. It runs an active-time
 * report and a last-active-time report from one shared report query, then joins their groups by
 * GroupId. Each active day is sorted into work days or work-free days. Expected work days are
 * counted from the later of the range start and the group's first activity. The string overload
 * only parses its inputs and calls the typed overload.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.ActiveTime;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.LastActiveTime;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Dashboard;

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

    public async Task<ActiveDaysResult> GetAsync(string fromDate, string toDate, int? teamId, string[] userIds, int groupBy, string daysOfWeek, string hoursOfDay, CancellationToken cancellationToken)
    {
        // Converts the query-string forms and delegates; groupBy is cast straight to GroupByUnit,
        // and days and hours go through the AnalyticsService parsers.
        return await GetAsync(
            fromDate.ToDate(),
            toDate.ToDate(),
            teamId,
            userIds,
            (GroupByUnit)groupBy,
            AnalyticsService.ParseDaysOfWeek(daysOfWeek),
            AnalyticsService.ParseHoursOfDay(hoursOfDay),
            cancellationToken
        ).ConfigureAwait(false);
    }

    public async Task<ActiveDaysResult> GetAsync(Date fromDate, Date toDate, int? teamId, string[] userIds, GroupByUnit groupBy, DayOfWeek[] daysOfWeek, int[] hoursOfDay, CancellationToken cancellationToken)
    {
        using var task = Profiler.Task("ActiveDaysReport.Get");
        // One RangeService serves the whole call, so the work-free day list and the work-day
        // counts in CombineReports come from the same instance.
        var rangeService = _rangeServiceProvider.Create();
        // Both report queries are built from this one reportQuery, and CombineReports relies on
        // their groups matching by GroupId.
        var reportQuery = await _analyticsService.CreateReportQueryAsync(_analyticsService.GetActiveTimeReportGroupTypes(), teamId, userIds, cancellationToken, false).ConfigureAwait(false);
        var query = _analyticsService.CreateGetActiveTimeQuery(fromDate, toDate, daysOfWeek, hoursOfDay, groupBy, reportQuery);
        var getActiveTimeResult = await _activeTimeReports.GetAsync(query, cancellationToken).ConfigureAwait(false);
        // This query gets no from/to dates, only groupBy and the shared report query.
        var lastActiveTimeQuery = _analyticsService.CreateGetLastActiveTimeQuery(groupBy, reportQuery);
        var lastActiveTimeResult = await _lastActiveTimeReport.GetAsync(lastActiveTimeQuery, cancellationToken).ConfigureAwait(false);
        return new ActiveDaysResult
        {
            Groups = CombineReports(getActiveTimeResult, lastActiveTimeResult, rangeService),
            FromDate = fromDate,
            ToDate = toDate
        };
    }

    /// <summary>
    /// Returns one view model per active-time group that has a matching last-active group with a
    /// first active time; groups without one are dropped.
    /// </summary>
    private ActiveDaysGroupViewModel[] CombineReports(GetActiveTimeResult activeTimeResult, GetLastActiveTimeGroup[] lastActiveTimeResult, RangeService rangeService)
    {
        {
            using var task = Profiler.Task("CombineReports");
            var workFreeDays = rangeService.WorkFreeDays;
            return activeTimeResult.Groups.Select(g =>
            {
                Date? firstActivityDate;
                // Linear lookup per group; if there are duplicate GroupIds, only the first match
                // is used.
                var lastActiveGroup = lastActiveTimeResult.FirstOrDefault(l => l.GroupId == g.GroupId);
                // Returning null here marks the group for removal by the Where filter at the end
                // of the chain.
                if (lastActiveGroup?.FirstActiveTime == null)
                    return null;
                firstActivityDate = new Date(lastActiveGroup.FirstActiveTime.Value);
                var result = new ActiveDaysGroupViewModel(g);
                result.FirstActivityDate = lastActiveGroup.FirstActiveTime;
                // A day is a worked work day only if it is a weekday and not listed in
                // WorkFreeDays; the next line takes the exact complement, so each active day lands
                // in exactly one list.
                result.WorkedWorkDays = g.ActiveDays.Where(d => d.Day.IsWeekDay && !workFreeDays.Any(wfd => wfd == d.Day)).ToArray();
                result.WorkedWorkFreeDays = g.ActiveDays.Where(d => !d.Day.IsWeekDay || workFreeDays.Any(wfd => wfd == d.Day)).ToArray();
                // Counting starts at the later of the range start and the first activity: with a
                // range of the 1st to the 31st and first activity on the 10th, work days are
                // counted from the 10th.
                result.AllWorkDays = rangeService.GetWorkDays((activeTimeResult.FromDate > firstActivityDate) ? activeTimeResult.FromDate : firstActivityDate.Value, activeTimeResult.ToDate, true);
                // True only when the first activity falls strictly before the range start.
                result.WasEverActiveBeforeRange = firstActivityDate < activeTimeResult.FromDate;
                return result;
            }).Where(x => x != null).ToArray();
        }
    }
}
