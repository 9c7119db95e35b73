/*
 * Immutable record bundling a year, a carry-over expiry date stored as text, and an array of
 * per-user entries.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Leave.AnnualLeaveModels;

public record SaveAnnualLeaveModel(int Year, string CarryOverExpDate, AnnualLeaveUserModel[] Users);
