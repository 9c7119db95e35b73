namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines;

/// <summary>A screenshot to delete: its device, and its image's URL (or file name).</summary>
public class DeleteThumbnailViewModel
{
    public string EnvironmentId { get; set; }

    public string Image { get; set; }
}
