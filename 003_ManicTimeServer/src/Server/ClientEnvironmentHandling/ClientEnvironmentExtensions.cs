using Microsoft.AspNetCore.Http;
using Oblatix.ManicTime.Shared.SystemInformation;

namespace Oblatix.ManicTime.Server.ClientEnvironmentHandling;

public static class ClientEnvironmentExtensions
{
    /// <summary>
    /// The environment a client names in its request headers (ManicTime-Env-EnvironmentId, ManicTime-Env-DeviceName,
    /// ManicTime-Env-Application), as the server names its own in its answers; null without an environment id.
    /// </summary>
    public static SystemEnvironment GetClientEnvironment(this HttpContext httpContext)
    {
        var headers = httpContext.Request.Headers;
        var environmentId = headers["ManicTime-Env-EnvironmentId"].FirstOrDefault();
        return string.IsNullOrEmpty(environmentId) ? null : new SystemEnvironment
        {
            EnvironmentId = environmentId,
            DeviceName = headers["ManicTime-Env-DeviceName"].FirstOrDefault(),
            ApplicationName = headers["ManicTime-Env-Application"].FirstOrDefault(),
            DeviceAddress = httpContext.Connection.RemoteIpAddress?.ToString()
        };
    }
}
