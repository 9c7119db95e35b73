/*
 * Builds overtime report data for a date range, either as one view model, as per-group detail
 * lists keyed by group name, or as export rows. Every public entry point goes through
 * GetOvertimeResultAsync. That method computes the effective end date from today, builds a
 * timeline filter for the team or users under the view-timelines operation, runs the group day
 * work summary query and pairs the result with a new range service. The export path calls the
 * details path once per requested team, merges the groups by name and flattens them into rows
 * after a translated header row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared;
using Oblatix.ManicTime.Server.DataExport;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Reporting.ReportQueries;
using Oblatix.ManicTime.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DataExport;
using Oblatix.ManicTime.Shared.Display;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Overtime;

public class OvertimeControllerService
{
    private readonly RangeServiceProvider _rangeServiceProvider;
    private readonly GroupDayWorkSummaryReport _groupDayWorkSummaryReport;
    private readonly ControllerTimelineFilterFactory _controllerTimelineFilterFactory;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly TranslationService _translationService;
    
    public OvertimeControllerService(
        ControllerTimelineFilterFactory controllerTimelineFilterFactory,
        GroupDayWorkSummaryReport groupDayWorkSummaryReport,
        RangeServiceProvider rangeServiceProvider, 
        GlobalAppSettings globalAppSettings, 
        TranslationService translationService)
    {
        _controllerTimelineFilterFactory = controllerTimelineFilterFactory;
        _groupDayWorkSummaryReport = groupDayWorkSummaryReport;
        _rangeServiceProvider = rangeServiceProvider;
        _globalAppSettings = globalAppSettings;
        _translationService = translationService;
    }

    public async Task<OvertimeViewModel> GetOvertimeAsync(
        DateOnly from, 
        DateOnly to,
        int? teamId, 
        string[]? userIds,
        GroupByUnit groupBy,
        DayOfWeek[] daysOfWeek,
        DateOnly today, 
        CancellationToken cancellationToken)
    {
        var result = await GetOvertimeResultAsync(from, to, teamId, userIds, groupBy, daysOfWeek, today, cancellationToken);
        
        return OvertimeViewModel.CreateFromResult(result.RangeService, result.GroupedDayWorkSummaries, result.IsTodayFirstInRange);
    }

    public async Task<Dictionary<string, OvertimeDetailsViewModel[]>> GetOvertimeDetailsAsync(
        DateOnly from, 
        DateOnly to,
        int? teamId, 
        string[]? userIds,
        GroupByUnit groupBy,
        DayOfWeek[] daysOfWeek,
        DateOnly today, 
        CancellationToken cancellationToken)
    {
        var result = await GetOvertimeResultAsync(from, to, teamId, userIds, groupBy, daysOfWeek, today, cancellationToken);

        if (groupBy == GroupByUnit.Team && teamId.HasValue)
        {
            // The query can return groups besides the requested team, so only the group whose
            // GroupId string equals the team id is kept. For example, teamId 7 keeps only the key
            // with GroupId "7".
            result = result with { GroupedDayWorkSummaries = result.GroupedDayWorkSummaries.Where(g => g.Key.GroupId == teamId.Value.ToString()).ToDictionary(g => g.Key, g => g.Value) };
        }
        
        Dictionary<string, OvertimeDetailsViewModel[]> returnVal = new();
        
        foreach (var (key, value) in result.GroupedDayWorkSummaries)
        {
            // Each group is passed alone in a one-entry dictionary, so its details are computed
            // separately. The result is keyed by group Name, and Add throws if two groups share a
            // name. The range starts at the requested from but ends at the computed toDate from
            // the result. Work-free days come from the current settings snapshot.
            returnVal.Add(key.Name, OvertimeDetailsViewModel.CreateFromResult(result.RangeService, daysOfWeek, _globalAppSettings.GetSnapshot().GetWorkFreeDays(), new Dictionary<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>>{{ key, value }}, from.ToDate(), result.ToDate.ToDate(), result.IsTodayFirstInRange));
        }
        
        return returnVal;
    }

    public async IAsyncEnumerable<object[]> GetExportTableWithOvertimeDetailsForUsersAsync(
        DateOnly from,
        DateOnly to,
        int[]? teamIds,
        string[]? userIds,
        GroupByUnit groupBy,
        DayOfWeek[] daysOfWeek,
        DateOnly today,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // One snapshot is read up front so the language, formats and separators stay the same for
        // the whole streamed export.
        var globalAppSettings = _globalAppSettings.GetSnapshot();

        // The translation is loaded before the first row is yielded, because the header cells
        // depend on it.
        var translation = await _translationService.GetTranslationWithoutInvoice(globalAppSettings.GetDisplayLanguage(), cancellationToken);
        
        // The first row is the header, in the same column order as the data rows below. A missing
        // translation key yields a null cell rather than an exception.
        yield return new object[]
        {
            translation.Mapper.GetValueOrDefault("name"),
            translation.Mapper.GetValueOrDefault("date"),
            translation.Mapper.GetValueOrDefault("startTime"),
            translation.Mapper.GetValueOrDefault("endTime"),
            translation.Mapper.GetValueOrDefault("administration.worktime.title"),
            translation.Mapper.GetValueOrDefault("overtime.title"),
        };
        
        Dictionary<string, OvertimeDetailsViewModel[]> summaries = new();
        
        if (teamIds != null && teamIds.Length != 0)
        {
            foreach (var teamId in teamIds)
            {
                var groupSummaries = await GetOvertimeDetailsAsync(from.ToDate().ToDateOnly(), to.ToDate().ToDateOnly(), teamId, userIds, groupBy, daysOfWeek, today, cancellationToken);
                // If an earlier team already produced a group with the same name, that entry is
                // kept and later ones are dropped.
                foreach (var (key, value) in groupSummaries)
                    summaries.TryAdd(key, value);
            }
        }
        else
        {
            // Without team ids, a single details call is made with no team id, so the team-only
            // filtering in GetOvertimeDetailsAsync is skipped.
            var result = await GetOvertimeDetailsAsync(from.ToDate().ToDateOnly(), to.ToDate().ToDateOnly(), default, userIds, groupBy, daysOfWeek, today, cancellationToken);

            summaries = result;
        }

        var durationFormat = globalAppSettings.GetDisplayHourFormat();
        var timeSpanFormat = globalAppSettings.GetDisplayStatisticsTimeSpanFormat();
        var decimalSeparator = globalAppSettings.GetDisplayDecimalSeparator();
        
        // Each group's detail array is flattened into (group name, item) pairs, in the
        // dictionary's enumeration order.
        IEnumerable<(string Key, OvertimeDetailsViewModel Item)> items = summaries.SelectMany(d => d.Value, (d, n) => (d.Key, n));

        foreach (var (groupName, item) in items)
        {
            // One row is produced per detail item. Dates use the export date format, with the
            // display date format as the other argument. Start and end times use the hour format,
            // and durations use the statistics time span format and decimal separator.
            yield return new object[]
            {
                groupName,
                ServerExportHelper.GetDateString(item.Date, globalAppSettings.GetExportDateTimeFormat(), globalAppSettings.GetDisplayDateFormat()),
                item.StartTime.GetTimeOfDayString(durationFormat),
                item.EndTime.GetTimeOfDayString(durationFormat),
                item.WorkTime.GetTimespanString(timeSpanFormat, decimalSeparator),
                item.Overtime.GetTimespanString(timeSpanFormat, decimalSeparator),
            };
        }
    }

    private async Task<OvertimeResult> GetOvertimeResultAsync(
        DateOnly from,
        DateOnly to,
        int? teamId,
        string[]? userIds,
        GroupByUnit groupBy,
        DayOfWeek[] daysOfWeek,
        DateOnly today,
        CancellationToken cancellationToken)
    {
        // The query runs up to the computed toDate, not the requested to. Both the date and the
        // flag are kept in the result for the view models.
        var (toDate, isTodayFirstDayInRange) = CalculateOvertimeHelper.CalculateToDateRangeForOvertime(from, to, today);
        
        var timelineFilter = await _controllerTimelineFilterFactory.CreateTimelineFilterAsync(Operation.ViewTimelines, teamId, userIds, cancellationToken);
        
        // If daysOfWeek is null, the null-conditional call passes a null set instead of throwing.
        var groupWorkQuery = new GroupDayWorkSummaryQuery(from, toDate, timelineFilter, groupBy, daysOfWeek?.ToHashSet());
        var dayWorkSummaries = await _groupDayWorkSummaryReport.GetAsync(groupWorkQuery, cancellationToken);
        
        // A new range service is created on every call and returned with the data.
        var rangeService = _rangeServiceProvider.Create();

        return new OvertimeResult(rangeService, toDate, isTodayFirstDayInRange, dayWorkSummaries);
    }
}
