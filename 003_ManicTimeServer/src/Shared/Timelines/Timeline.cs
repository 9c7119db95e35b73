namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>A timeline that a client published to the server.</summary>
public class Timeline
{
    public string TimelineKey { get; set; }

    public int OwnerId { get; set; }
}
