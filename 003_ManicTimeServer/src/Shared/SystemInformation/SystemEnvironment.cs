using Newtonsoft.Json.Linq;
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

    /// <summary>An API v2 client's environment: {databaseId, deviceName, deviceAddress}.</summary>
    public static SystemEnvironment CreateFromLegacy(dynamic clientEnvironment)
    {
        var json = JObject.FromObject((object)clientEnvironment);
        return new SystemEnvironment
        {
            EnvironmentId = (string)json["databaseId"],
            DeviceName = (string)json["deviceName"],
            DeviceAddress = (string)json["deviceAddress"]
        };
    }

    /// <summary>This server as an environment of its own timelines.</summary>
    public static SystemEnvironment CreateCurrent(SystemInfo systemInfo, EnvironmentInfo environmentInfo) => new()
    {
        EnvironmentId = environmentInfo.EnvironmentId,
        DeviceName = environmentInfo.DeviceName ?? Environment.MachineName,
        ApplicationName = systemInfo?.ApplicationName
    };

    public string ToJson() => JsonExtensions.ToJson(this);
}
