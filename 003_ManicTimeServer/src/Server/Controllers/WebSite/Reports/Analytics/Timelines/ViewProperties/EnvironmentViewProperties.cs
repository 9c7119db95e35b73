namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines.ViewProperties;

/// <summary>How the timelines view shows a device: a translated name instead of the device's, and a place before the devices.</summary>
public record EnvironmentViewProperties(string NameTranslationKey, int? DisplayOrder);
