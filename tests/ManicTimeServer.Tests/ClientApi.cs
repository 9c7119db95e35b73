/*
 * Starts a server with ManicTime sign-in and screenshots enabled, creates an administrator and
 * signs the test client in. The client's default headers then make every later call look like the
 * desktop client of environment env-1. StartSignedInAsync must run before PublishTimelineAsync or
 * SendAsync, which reuse that client and its cookie-less default headers. SendAsync lets one
 * request name another API version and returns the status with a parsed body.
 */
using Microsoft.Extensions.DependencyInjection;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.AppSettings;

namespace ManicTimeServer.Tests;

/// <summary>
/// A server with screenshots enabled and an administrator signed in, called as a desktop client of one environment
/// (API v3 unless a call names its version).
/// </summary>
public static class ClientApi
{
    /// <summary>
    /// Sent in ManicTime-Env-EnvironmentId on every request made through the server's client.
    /// </summary>
    public const string Environment = "env-1";

    public static async Task<ServerRunner> StartSignedInAsync(object settings = null)
    {
        // The caller's settings, null by default, are merged onto the base settings.
        var server = ServerRunner.Start(new DynamicSettings(new { web = new { authentication = new { type = "ManicTime" } }, screenshots = new { enabled = true } }).Merge(new DynamicSettings(settings)));
        var services = await server.CreateServicesAsync();
        // The administrator must exist before the login; EnsureSuccessStatusCode throws if the
        // sign-in fails.
        await services.GetRequiredService<Oblatix.ManicTime.Server.Security.SecurityServiceFactory>().Create("ManicTime").AddAdministratorAsync("admin@example.com", "First1pass", CancellationToken.None);
        (await AccountTests.LoginAsync(server, "admin@example.com", "First1pass")).EnsureSuccessStatusCode();
        var headers = server.Client.DefaultRequestHeaders;
        // Version 3 is the default for every request that does not set its own Accept header.
        headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/vnd.manictime.v3+json"));
        headers.Add("ManicTime-Env-EnvironmentId", Environment);
        headers.Add("ManicTime-Env-DeviceName", "TESTPC");
        return server;
    }

    /// <summary>Publishes a timeline of the client's environment, which makes the environment the user's.</summary>
    public static async Task PublishTimelineAsync(ServerRunner server) =>
        (await server.PostJsonAsync("api/timelines", new { timelineKey = "apps-1", name = "Applications", schema = new { name = "ManicTime/Applications" } })).EnsureSuccessStatusCode();

    /// <summary>
    /// The body is serialized with the same versioned media type as its content type.
    /// </summary>
    public static async Task<(int Status, JToken Body)> SendAsync(this ServerRunner server, int version, HttpMethod method, string path, object body = null)
    {
        var mediaType = $"application/vnd.manictime.v{version}+json";
        var request = new HttpRequestMessage(method, path);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(mediaType));
        if (body != null)
            request.Content = new StringContent(JsonConvert.SerializeObject(body), System.Text.Encoding.UTF8, mediaType);
        var response = await server.Client.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        // Only text starting with { or [ is parsed as JSON, with dates kept as strings; anything
        // else, including an empty body, becomes a string token.
        return ((int)response.StatusCode, text.StartsWith('{') || text.StartsWith('[') ? JsonConvert.DeserializeObject<JToken>(text, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None }) : text);
    }
}
