using System.Net.Http.Headers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ManicTimeServer.Tests;

/// <summary>A desktop client of the signed-in administrator: its environment headers, and calls in API version 2 or 3.</summary>
public static class ClientApi
{
    public const string EnvironmentId = "env-test-1";

    public static async Task<ServerRunner> StartSignedInAsync()
    {
        var server = await AccountTests.StartWithAdministratorAsync();
        await AccountTests.LoginAsync(server, "admin@example.com", "First1pass");
        server.Client.DefaultRequestHeaders.Add("ManicTime-Env-EnvironmentId", EnvironmentId);
        server.Client.DefaultRequestHeaders.Add("ManicTime-Env-DeviceName", "TESTPC");
        return server;
    }

    public static async Task<(int Status, JToken Body)> SendAsync(this ServerRunner server, int version, HttpMethod method, string path, object body = null)
    {
        var mediaType = $"application/vnd.manictime.v{version}+json";
        var request = new HttpRequestMessage(method, path);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(mediaType));
        if (body != null)
            request.Content = new StringContent(JsonConvert.SerializeObject(body), System.Text.Encoding.UTF8, mediaType);
        var response = await server.Client.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        return ((int)response.StatusCode, text.StartsWith('{') || text.StartsWith('[') ? JsonConvert.DeserializeObject<JToken>(text, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None }) : text);
    }
}
