namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines.ViewProperties;

/// <summary>A timeline's place in the timelines view: its device (none for the productivity timelines) and its type.</summary>
public record TimelineViewPropertiesKey(string EnvironmentId, string TimelineType);
