using System.Xml.Serialization;

namespace Oblatix.ManicTime.Shared.UserSettings.Dto;

public class ManicTimeSettingsServer
{
    public string Url { get; set; }

    public string Username { get; set; }

    public string Password { get; set; }

    public bool? PublishScreenshots { get; set; }

    [XmlArrayItem("Timeline")]
    public ManicTimeSettingsPublishedTimeline[] PublishedTimelines { get; set; }
}

public class ManicTimeSettingsPublishedTimeline
{
    public string TimelineType { get; set; }

    public string TimelineHome { get; set; }
}
