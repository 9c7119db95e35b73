using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.TimeZone;
using Oblatix.ManicTime.Server.Timesheets.EmailReports;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.TimeSheet;

/// <summary>The signed-in user's timesheet e-mails: one sent now, and the scheduled ones, kept in the user's settings.</summary>
[Route("ui-api/analytics/timesheet")]
[Authorize]
public class TimesheetController : Controller
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly IUserAccessor _userAccessor;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly TranslationCache _translationCache;
    private readonly TimesheetReportEmailSender _timesheetReportEmailSender;

    public TimesheetController(IAuthorizationTokenAccessor authorizationTokenAccessor, IUserAccessor userAccessor, GlobalAppSettings globalAppSettings,
        TranslationCache translationCache, TimesheetReportEmailSender timesheetReportEmailSender)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _userAccessor = userAccessor;
        _globalAppSettings = globalAppSettings;
        _translationCache = translationCache;
        _timesheetReportEmailSender = timesheetReportEmailSender;
    }

    /// <summary>Mails the timesheet now, of the last whole period of its date range; a mail that can't go answers 400 with the reason.</summary>
    [HttpPost("sendEmail")]
    public async Task SendEmail([FromBody] TimesheetEmailReportModel model, CancellationToken cancellationToken)
    {
        var translation = await _translationCache.GetTranslationAsync(cancellationToken: cancellationToken);
        try
        {
            await _timesheetReportEmailSender.SendTimesheetMailAsync(model.CreateEmail(translation, _userAccessor),
                _globalAppSettings.GetSnapshot().GetTimeZoneInfoOrLocal().Today(), cancellationToken);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            throw new OperationValidationException(e.Message);
        }
    }

    /// <summary>The scheduled timesheet e-mails.</summary>
    [HttpGet("emailReports")]
    public TimesheetEmailReportModel[] GetEmailReports() =>
        (_globalAppSettings.GetSnapshot().GetEmailTimesheetReports() ?? Array.Empty<TimesheetEmailReportSettings>()).Select(r => r.CreateModel()).ToArray();

    /// <summary>Saves a scheduled timesheet e-mail: a new one without an id (its schedule counts from now), else the one of its id; the one saved.</summary>
    [HttpPost("emailReports")]
    public async Task<TimesheetEmailReportModel> SaveEmailReport([FromBody] TimesheetEmailReportModel model, CancellationToken cancellationToken)
    {
        if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ModifyNotAllowed))
            return model;
        using var updater = await _globalAppSettings.GetUpdaterAsync(cancellationToken);
        var reports = updater.GetEmailTimesheetReports();
        var report = model.CreateSettings(reports.Where(r => r.Id != model.Id).Select(r => r.Name).ToHashSet(), _userAccessor);
        updater.SetEmailTimesheetReports(reports.Any(r => r.Id == report.Id) ? reports.Select(r => r.Id == report.Id ? report : r).ToArray() : reports.Append(report).ToArray());
        await updater.CommitAsync(cancellationToken);
        return report.CreateModel();
    }
}
