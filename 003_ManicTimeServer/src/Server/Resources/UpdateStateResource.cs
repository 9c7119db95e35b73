namespace Oblatix.ManicTime.Server.Resources;

/// <summary>What the device last published (its own key and data), and whether the timeline is being updated now.</summary>
public class UpdateStateResource
{
    public string UpdateKey { get; set; }

    public string UpdateData { get; set; }

    public string UpdateTimestamp { get; set; }

    public DateTime? UpdateUtcTime { get; set; }

    public bool IsUpdating { get; set; }

    public string State { get; set; }
}
