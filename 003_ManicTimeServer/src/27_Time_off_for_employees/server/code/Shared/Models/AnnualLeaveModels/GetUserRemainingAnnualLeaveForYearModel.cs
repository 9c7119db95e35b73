/*
 * Immutable record holding a year, a user id and a remaining day count, all integers.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Leave.AnnualLeaveModels;

public record GetUserRemainingAnnualLeaveForYearModel(int Year, int UserId, int RemainingDays);
