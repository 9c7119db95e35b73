using Microsoft.AspNetCore.Http;

namespace Oblatix.ManicTime.Server.Web;

public static class HttpRequestExtensions
{
    /// <summary>The URL of a path of this server as the request reached it.</summary>
    public static string GetAbsoluteUrl(this HttpRequest request, string path) => $"{request.Scheme}://{request.Host}{request.PathBase}/{path}";

    /// <summary>The URLs of a path on every name the server answers to: the request's, this machine's name and localhost.</summary>
    public static string[] GetPossibleUrls(this HttpRequest request, WebHostConfiguration configuration, string path) =>
        new[] { request.GetAbsoluteUrl(path) }
            .Concat(new[] { Environment.MachineName, "localhost" }.Select(host => $"{configuration.Protocol}://{host}:{configuration.PortNumber}{request.PathBase}/{path}"))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
}
