/*
 * Immutable record shapes for annual leave: yearly allowances with optional carry-over days and
 * expiry, per-user entries for saving, and remaining-day lookups.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Leave.AnnualLeaveModels;

using System;

public record AnnualLeaveModel(int Id, int Year, UserModel User, int NumberOfDays, DateOnly? CarryOverExpirationDate, int? CarryOverDays);

public record AnnualLeaveUserModel(int NumberOfDays, int UserId, string Username, int? CarryOverDays);

public record GetRemainingAnnualLeavePreviousYearModel(int CurrentYear, int[] UserIds);

public record GetUserRemainingAnnualLeaveForYearModel(int Year, int UserId, int RemainingDays);

/// <summary>
/// The carry-over expiry is a string here, unlike the nullable DateOnly in AnnualLeaveModel; Users
/// holds one entry per user.
/// </summary>
public record SaveAnnualLeaveModel(int Year, string CarryOverExpDate, AnnualLeaveUserModel[] Users);

public record UserModel(int Id, string Username, string DisplayName);
