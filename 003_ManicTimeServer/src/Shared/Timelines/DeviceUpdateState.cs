namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>A device's own marker of what it last published (the activities update protocol).</summary>
public record DeviceUpdateState(string UpdateKey, string UpdateData);
