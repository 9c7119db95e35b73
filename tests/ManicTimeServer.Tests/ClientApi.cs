using System.Net.Http.Headers;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.Security;

namespace ManicTimeServer.Tests;

/// <summary>A server with screenshots enabled and an administrator signed in, called as a desktop client of one environment.</summary>
public static class ClientApi
{
    public const string Environment = "env-1";

    public static async Task<ServerRunner> StartSignedInAsync()
    {
        var server = ServerRunner.Start(new { web = new { authentication = new { type = "ManicTime" } }, screenshots = new { enabled = true } });
        var services = await server.CreateServicesAsync();
        await services.GetRequiredService<SecurityServiceFactory>().Create("ManicTime").AddAdministratorAsync("admin@example.com", "First1pass", CancellationToken.None);
        (await server.PostJsonAsync("ui-api/account/login", new { username = "admin@example.com", password = "First1pass", rememberMe = false })).EnsureSuccessStatusCode();
        var headers = server.Client.DefaultRequestHeaders;
        headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/vnd.manictime.v3+json"));
        headers.Add("ManicTime-Env-EnvironmentId", Environment);
        headers.Add("ManicTime-Env-DeviceName", "pc-1");
        return server;
    }

    /// <summary>Publishes a timeline of the client's environment, which makes the environment the user's.</summary>
    public static async Task PublishTimelineAsync(ServerRunner server) =>
        (await server.PostJsonAsync("api/timelines", new { timelineKey = "apps-1", name = "Applications", schema = new { name = "ManicTime/Applications" } })).EnsureSuccessStatusCode();
}
