using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Oblatix.ManicTime.Server.Mailing;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.TimeZone;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Email;

/// <summary>The administrator's mail actions: a test mail, and an activity report mail sent now.</summary>
[Route("ui-api/emailSettings")]
[Authorize]
public class EmailSettingsController : Controller
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly Mailer _mailer;

    public EmailSettingsController(IAuthorizationTokenAccessor authorizationTokenAccessor, GlobalAppSettings globalAppSettings, Mailer mailer)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _globalAppSettings = globalAppSettings;
        _mailer = mailer;
    }

    /// <summary>Sends the test mail to the recipients (one a line); a mail that can't go answers 400 with the reason.</summary>
    [HttpPost("sendTestMail")]
    public async Task SendTestMail(string recipients, CancellationToken cancellationToken)
    {
        if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ModifyNotAllowed))
            return;
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSettings);
        try
        {
            await _mailer.SendTestMailAsync(recipients, cancellationToken);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            throw new OperationValidationException(e.Message);
        }
    }

    /// <summary>
    /// Sends a report's mail now, for its selected periods: the last whole ones, or with <paramref name="forceCurrentPeriod"/>
    /// the current ones; a mail that can't go answers 400 with the reason.
    /// </summary>
    [HttpPost("sendNow")]
    public async Task SendNow([FromBody] ServerMailReportSettings report, bool forceCurrentPeriod, CancellationToken cancellationToken)
    {
        if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ModifyNotAllowed))
            return;
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSettings);
        var reportTypes = new[] { (report.IsWeeklySelected, MailReportType.Weekly), (report.IsMonthlySelected, MailReportType.Monthly), (report.IsAnnualSelected, MailReportType.Annual) }
            .Where(t => t.Item1).Select(t => t.Item2).ToArray();
        try
        {
            await _mailer.SendMailAsync(_globalAppSettings.GetSnapshot().GetTimeZoneInfoOrLocal().Now(), report.Recipients, report.TeamId == 0 ? null : report.TeamId,
                forceCurrentPeriod, report.SubjectTemplate, cancellationToken, reportTypes);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            throw new OperationValidationException(e.Message);
        }
    }
}
