/*
 * Immutable record pairing a numeric user id with a username and a display name.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Leave.AnnualLeaveModels;

public record UserModel(int Id, string Username, string DisplayName);
