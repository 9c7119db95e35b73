using Newtonsoft.Json;

namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>A device (or the server itself) that timelines come from, and the user it belongs to.</summary>
public class TimelineEnvironment
{
    public string EnvironmentId { get; set; }

    public int? OwnerId { get; set; }

    public string DeviceName { get; set; }

    public string DeviceAddress { get; set; }

    public string ApplicationName { get; set; }

    public DateTime UpdatedUtcTime { get; set; }

    /// <summary>Not told by clients' requests.</summary>
    public string OperatingSystemName { get; set; }

    /// <summary>The device as the web views read it: the environment itself.</summary>
    [JsonIgnore]
    public TimelineEnvironment Environment => this;

    [JsonIgnore]
    public string DeviceDisplayName => DeviceName;

    [JsonIgnore]
    public string DeviceSystemName => DeviceName;
}
