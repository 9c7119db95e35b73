namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>A device (or the server itself) that timelines come from, and the user it belongs to.</summary>
public class TimelineEnvironment
{
    public string EnvironmentId { get; set; }

    public int OwnerId { get; set; }

    public string DeviceName { get; set; }

    public string DeviceAddress { get; set; }

    public string ApplicationName { get; set; }

    public DateTime UpdatedUtcTime { get; set; }
}
