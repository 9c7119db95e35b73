using Oblatix.ManicTime.Server.Controllers.WebSite.Shared.EnvironmentDisplay;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Personal.DayView;

/// <summary>The order and visibility of another user's devices, as the day view shows them to this user.</summary>
public record EnvironmentDisplaySettingsForOtherUsers(EnvironmentDisplayItem[] SaveDeviceOrderViewModel, int? UserId);
