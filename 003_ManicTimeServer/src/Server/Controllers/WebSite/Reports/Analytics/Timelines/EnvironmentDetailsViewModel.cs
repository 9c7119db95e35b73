namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines;

/// <summary>A device of a user in the timelines view (or the server, or the productivity timelines), with its timelines.</summary>
public class EnvironmentDetailsViewModel
{
    public string EnvironmentId { get; set; }

    public string DeviceName { get; set; }

    public string OperatingSystemName { get; set; }

    /// <summary>"Device", "Server" or "Productivity".</summary>
    public string EnvironmentType { get; set; }

    public bool IsVisible { get; set; }

    public bool HasScreenshots { get; set; }

    public TimelineDetailsViewModel[] Timelines { get; set; }
}
