namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Personal.DayView;

/// <summary>A device in the day view's order, and whether it is shown.</summary>
public class SaveDeviceOrderViewModel
{
    public string EnvironmentId { get; set; }

    public bool IsVisible { get; set; }
}
