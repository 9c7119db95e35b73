/*
 * Immutable record carrying one flag that switches annual leave on or off.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Leave.LeaveModels;

public record AnnualLeaveSettingsModel(bool Enabled);
