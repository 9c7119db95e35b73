using Oblatix.ManicTime.Shared.DeviceInformation;
using Oblatix.ManicTime.Shared.Json;

namespace Oblatix.ManicTime.Shared.SystemInformation;

/// <summary>The device and application a request or a timeline comes from.</summary>
public class SystemEnvironment
{
    public string EnvironmentId { get; set; }

    public string DeviceName { get; set; }

    public string DeviceAddress { get; set; }

    public string ApplicationName { get; set; }

    /// <summary>An API v2 client's environment: {databaseId, deviceName, deviceAddress} (a JSON object read into a dictionary).</summary>
    public static SystemEnvironment CreateFromLegacy(dynamic clientEnvironment)
    {
        var values = (IDictionary<string, object>)clientEnvironment;
        string Value(string name) => values.TryGetValue(name, out var value) ? value?.ToString() : null;
        return new SystemEnvironment { EnvironmentId = Value("databaseId"), DeviceName = Value("deviceName"), DeviceAddress = Value("deviceAddress") };
    }

    /// <summary>This server as an environment of its own timelines.</summary>
    public static SystemEnvironment CreateCurrent(SystemInfo systemInfo, DeviceInfo environmentInfo) => new()
    {
        EnvironmentId = environmentInfo.EnvironmentId,
        DeviceName = environmentInfo.DeviceName ?? Environment.MachineName,
        ApplicationName = systemInfo?.ApplicationName
    };

    public string ToJson() => JsonExtensions.ToJson(this);
}
