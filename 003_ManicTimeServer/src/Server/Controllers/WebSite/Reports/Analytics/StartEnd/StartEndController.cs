/*
 * Serves the start and end analytics views under the ui-api/analytics/startEnd route. Each action
 * turns the query strings into dates, a grouping unit and day and hour filters, then passes them
 * to StartEndControllerService. The two GET actions return the service's view model directly. The
 * POST action instead hands the service's export table to FileDataExportService along with export
 * settings from the global app settings. Both GET actions check the caller's token first.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.ManicTime.Server.DataExport;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DataExport;
 using Oblatix.ManicTime.Shared.DataExport.File;
 using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.StartEnd;

[Route("ui-api/analytics/startEnd")]
public class StartEndController : Controller
{
    /// <summary>
    /// Injected collaborators, set once in the constructor and shared by every action.
    /// </summary>
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly FileDataExportService _fileDataExportService;
    private readonly StartEndControllerService _startEndControllerService;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public StartEndController(
        GlobalAppSettings globalAppSettings, 
        FileDataExportService fileDataExportService, 
        StartEndControllerService startEndControllerService,
        IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _globalAppSettings = globalAppSettings;
        _fileDataExportService = fileDataExportService;
        _startEndControllerService = startEndControllerService;
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    [Authorize]
    [HttpGet]
    [Route("")]
    public async Task<object> Get(
        string from, 
        string to, 
        int? teamId, 
        string[] userIds,
        int groupBy, 
        string daysOfWeek, 
        string hoursOfDay,
        CancellationToken cancellationToken)
    {
        // A token authorized for ModifyNotAllowed gets an empty object back, so no query runs for
        // it.
        if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ModifyNotAllowed))
        {
            return new object();
        }

        // The int groupBy is cast straight to GroupByUnit, and the cast itself rejects no value
        // outside the enum. The day and hour strings are parsed by the shared AnalyticsService
        // helpers.
        var viewModel = await _startEndControllerService.GetAsync(
            from.ToDate().ToDateOnly(), 
            to.ToDate().ToDateOnly(),
            teamId, 
            userIds,
            (GroupByUnit)groupBy,
            AnalyticsService.ParseDaysOfWeek(daysOfWeek),
            AnalyticsService.ParseHoursOfDays(hoursOfDay),
            cancellationToken);

        return viewModel;
    }

    [Authorize]
    [HttpGet]
    [Route("details")]
    public async Task<object> Details(
        string from, 
        string to, 
        int? teamId, 
        string[] userIds,
        int groupBy, 
        string daysOfWeek, 
        string hoursOfDay,
        CancellationToken cancellationToken)
    {
        if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ModifyNotAllowed))
        {
            return new object();
        }

        var viewModelsDictionary = await _startEndControllerService.GetDetailsAsync(
            from.ToDate().ToDateOnly(),
            to.ToDate().ToDateOnly(),
            teamId, 
            userIds,
            (GroupByUnit)groupBy,
            AnalyticsService.ParseDaysOfWeek(daysOfWeek),
            AnalyticsService.ParseHoursOfDays(hoursOfDay),
            cancellationToken);

        // Single throws unless the service's dictionary holds exactly one entry, so this action
        // needs the query to yield one details view model.
        return viewModelsDictionary.Values.Single();
    }

    [Authorize]
    [HttpPost]
    [Route("exportDetailsForUsers")]
    public async Task<object> ExportDetailsForUsers(
        string from, 
        string to, 
        int[] teamIds, 
        string[] userIds, 
        int groupBy,
        string daysOfWeek, 
        string hoursOfDay,
        string exportType,
        CancellationToken cancellationToken)
    {
        // An export type that matches no ExportType name in any letter case makes Enum.Parse throw
        // before any data is fetched.
        var exportTypeEnum = Enum.Parse<ExportType>(exportType, ignoreCase: true);

        // Unlike the GET actions, this action takes several team ids.
        var exportTable = _startEndControllerService.GetExportTableWithDetailsForUsersAsync(
            from.ToDate().ToDateOnly(), 
            to.ToDate().ToDateOnly(),
            teamIds, 
            userIds,
            (GroupByUnit)groupBy,
            AnalyticsService.ParseDaysOfWeek(daysOfWeek),
            AnalyticsService.ParseHoursOfDays(hoursOfDay),
            cancellationToken);

        // The export settings come from the current snapshot of the global settings for this
        // request.
        var fileResult = await _fileDataExportService.GetExportFileAsync(
            exportTable, 
            exportTypeEnum,
            _globalAppSettings.GetSnapshot().GetExportSettings(),
            cancellationToken);

        return fileResult;
    }
}
