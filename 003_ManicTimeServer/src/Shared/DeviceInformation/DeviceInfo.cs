namespace Oblatix.ManicTime.Shared.DeviceInformation;

/// <summary>The server's own environment: its id and device name (settings environment.environmentId and environment.deviceName).</summary>
public record DeviceInfo(string EnvironmentId, string DeviceName);
