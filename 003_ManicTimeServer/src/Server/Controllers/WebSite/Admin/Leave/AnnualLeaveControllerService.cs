/*
 * Reads and writes the annual leave allowance records for the web UI. Each query loads all
 * AnnualLeave rows and keeps those of one year, keyed by user id. Listing joins the year's rows
 * with all users, and saving updates or creates one row per user. The remaining-days query joins
 * the previous year's allowances with that year's approved annual leave and the global work-free
 * days. The on/off switch is a global app setting that is committed through an updater.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Leave.AnnualLeaveModels;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Leave.LeaveModels;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave.Models;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AnnualLeaveDays;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Intervals;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Leave;

/// <summary>Each user's annual leave allowance and carry-over of a year, and whether the allowance is counted at all.</summary>
public class AnnualLeaveControllerService
{
    private readonly AnnualLeaveDatabase _annualLeaveDatabase;
    private readonly LeaveService _leaveService;
    private readonly IUserDatabase _userDatabase;
    private readonly GlobalAppSettings _appSettings;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public AnnualLeaveControllerService(AnnualLeaveDatabase annualLeaveDatabase, LeaveService leaveService, IUserDatabase userDatabase,
        GlobalAppSettings appSettings, IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _annualLeaveDatabase = annualLeaveDatabase;
        _leaveService = leaveService;
        _userDatabase = userDatabase;
        _appSettings = appSettings;
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    /// <summary>Every user's allowance of the year; a user without one has 0 days and id 0.</summary>
    public async Task<AnnualLeaveModel[]> GetAllAsync(int year, CancellationToken cancellationToken)
    {
        // Every method that touches allowance data asserts EditLeave before reading anything.
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditLeave);

        // ToDictionary throws if one user has two rows for the same year.
        var annualLeaves = (await _annualLeaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
            .Where(a => a.Year == year).ToDictionary(a => a.UserId);
        var users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);

        return users.Select(u =>
        {
            // A user with no row for the year gets null here, so the model shows id 0, 0 days and
            // no carry-over.
            var annualLeave = annualLeaves.GetValueOrDefault(u.UserId);
            return new AnnualLeaveModel(annualLeave?.Id ?? 0, year, new UserModel(u.UserId, u.Username, u.DisplayName), annualLeave?.Days ?? 0,
                annualLeave?.CarryOver?.ExpirationDate, annualLeave?.CarryOver?.Days);
        }).ToArray();
    }

    public async Task SaveAsync(SaveAnnualLeaveModel model, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditLeave);

        // An empty or missing date means no carry-over expiry for anyone in this save.
        DateOnly? carryOverExpirationDate = string.IsNullOrEmpty(model.CarryOverExpDate) ? null : model.CarryOverExpDate.ToDate().ToDateOnly();
        // The carry-over must expire within the year it belongs to. For example, Year 2024 with an
        // expiry in March 2025 is rejected before anything is written.
        if (carryOverExpirationDate?.Year is { } expirationYear && expirationYear != model.Year)
            throw new OperationValidationException($"Carry-over of {model.Year} must expire in {model.Year}");

        var annualLeaves = (await _annualLeaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
            .Where(a => a.Year == model.Year).ToDictionary(a => a.UserId);

        foreach (var user in model.Users)
        {
            // A carry-over needs both the user's days and the shared expiry date. If either is
            // missing, the saved row has no carry-over, which also clears one stored earlier.
            var carryOver = user.CarryOverDays is { } days && carryOverExpirationDate is { } expirationDate
                ? new AnnualLeaveCarryOver(days, expirationDate)
                : null;
            // `with` keeps the existing row's Id and other fields, so saving updates that row and
            // does not create a second one for the same year.
            var annualLeave = annualLeaves.GetValueOrDefault(user.UserId) is { } existing
                ? existing with { Days = user.NumberOfDays, CarryOver = carryOver }
                : AnnualLeave.CreateNew(user.UserId, model.Year, user.NumberOfDays, carryOver);
            // Rows are saved one user at a time, so an exception partway leaves the users before
            // it saved.
            await _annualLeaveDatabase.SaveAsync(annualLeave, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>What each user has left of the allowance of the year before, after the approved annual leave of that year.</summary>
    public async Task<GetUserRemainingAnnualLeaveForYearModel[]> GetRemainingPreviousYearAsync(GetRemainingAnnualLeavePreviousYearModel model,
        CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditLeave);

        // CurrentYear 2025 gives 2024, and leave is queried from 1 January to 31 December 2024.
        var year = model.CurrentYear - 1;
        var annualLeaves = (await _annualLeaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
            .Where(a => a.Year == year).ToDictionary(a => a.UserId);
        var leaves = await _leaveService.GetAnnualLeavesAsync(new LeaveQuery(model.UserIds, new DateOnly(year, 1, 1), new DateOnly(year, 12, 31), true),
            cancellationToken).ConfigureAwait(false);
        var workFreeDays = _appSettings.GetSnapshot().GetWorkFreeDays().Select(a => a.Date).ToHashSet();

        // The result follows model.UserIds. A user with no allowance row for that year is passed
        // to the calculation as null.
        return model.UserIds.Select(userId => new GetUserRemainingAnnualLeaveForYearModel(year, userId,
            YearAnnualLeaveRemainingModel.Create(year, annualLeaves.GetValueOrDefault(userId),
                leaves.Where(a => a.UserId == userId).Select(a => Interval.Create(a.From, a.To)).ToArray(), workFreeDays).TotalDaysRemaining)).ToArray();
    }

    public AnnualLeaveSettingsModel GetSettings() => new(_appSettings.GetSnapshot().GetAnnualLeaveAllowanceEnabled());

    public async Task SetEnabledAsync(bool enabled, CancellationToken cancellationToken)
    {
        // Switching allowances on or off needs EditLeaveApprovalSettings, not EditLeave.
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditLeaveApprovalSettings);

        // The updater is disposed by `using` after the commit.
        using var updater = await _appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
        updater.SetAnnualLeaveAllowanceEnabled(enabled);
        await updater.CommitAsync();
    }
}
