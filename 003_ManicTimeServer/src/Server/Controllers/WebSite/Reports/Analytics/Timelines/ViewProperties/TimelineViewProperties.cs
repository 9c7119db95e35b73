namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines.ViewProperties;

/// <summary>Whether the timelines view shows a timeline, and where among its device's timelines.</summary>
public record TimelineViewProperties(bool ShowOnTimelinesView, int DisplayOrder);
