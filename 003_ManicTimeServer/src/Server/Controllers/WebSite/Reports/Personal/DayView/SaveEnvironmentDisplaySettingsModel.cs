namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Personal.DayView;

/// <summary>The order and visibility of the devices of the caller's day view, or of <see cref="UserId"/>'s.</summary>
public class SaveEnvironmentDisplaySettingsModel
{
    public int? UserId { get; set; }

    public SaveDeviceOrderViewModel[] SaveDeviceOrderViewModel { get; set; } = Array.Empty<SaveDeviceOrderViewModel>();
}
