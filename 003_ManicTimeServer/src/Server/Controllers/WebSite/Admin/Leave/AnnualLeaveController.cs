/*
 * Web UI endpoints for annual leave allowances. They list every user's allowance of a year, save
 * allowances, report what was left of the previous year, and read or switch whether allowances are
 * counted. Checks and data work are done in AnnualLeaveControllerService. This controller only
 * drops changes from a read-only token before they reach the service.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Leave.AnnualLeaveModels;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Leave.LeaveModels;
using Oblatix.ManicTime.Server.Security;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Leave;

[Route("ui-api/annualLeave"), Authorize]
public class AnnualLeaveController : Controller
{
    private readonly AnnualLeaveControllerService _annualLeaveControllerService;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public AnnualLeaveController(AnnualLeaveControllerService annualLeaveControllerService, IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _annualLeaveControllerService = annualLeaveControllerService;
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    [HttpGet]
    public Task<AnnualLeaveModel[]> Get(int year, CancellationToken cancellationToken) => _annualLeaveControllerService.GetAllAsync(year, cancellationToken);

    [HttpPost, Route("save")]
    public async Task Save([FromBody] SaveAnnualLeaveModel model, CancellationToken cancellationToken)
    {
        // A read-only token ends the request here with an empty success, and nothing is saved. The
        // service's EditLeave check is never reached.
        if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ModifyNotAllowed))
            return;

        await _annualLeaveControllerService.SaveAsync(model, cancellationToken);
    }

    /// <summary>
    /// The current year and the user ids are bound from the query string, not from a body.
    /// </summary>
    [HttpGet, Route("remainingPreviousYear")]
    public Task<GetUserRemainingAnnualLeaveForYearModel[]> GetRemainingPreviousYear([FromQuery] GetRemainingAnnualLeavePreviousYearModel model, CancellationToken cancellationToken) =>
        _annualLeaveControllerService.GetRemainingPreviousYearAsync(model, cancellationToken);

    [HttpGet, Route("settings")]
    public AnnualLeaveSettingsModel GetSettings() => _annualLeaveControllerService.GetSettings();

    [HttpPost, Route("settings")]
    public async Task SaveSettings(bool enabled, CancellationToken cancellationToken)
    {
        // The same read-only guard as Save; the service then also asserts
        // EditLeaveApprovalSettings.
        if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ModifyNotAllowed))
            return;

        await _annualLeaveControllerService.SetEnabledAsync(enabled, cancellationToken);
    }
}
