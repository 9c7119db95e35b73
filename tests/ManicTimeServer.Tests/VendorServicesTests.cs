/*
 * Integration tests that start the server with publicServer pointing at the stub. Two tests check
 * whether the latest version found at startup becomes a system notification. The third signs in an
 * administrator and posts an error report, then checks both the server log and the report file the
 * stub saved. The server does this work asynchronously, so the tests poll for log lines and
 * notifications instead of asserting straight away.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Security;

namespace ManicTimeServer.Tests;

/// <summary>The latest-version check and the error reports, against stubs/vendor_services.py.</summary>
public class VendorServicesTests
{
    private static ServerRunner StartVersionCheckingAgainst(VendorServicesStub stub) =>
        ServerRunner.Start(new { automaticVersionCheck = new { enabled = true }, publicServer = new { url = stub.Url } });

    /// <summary>
    /// Reads every log file under Data/Logs up to 100 times, 100 ms apart, which is about 10
    /// seconds. FileShare.ReadWrite lets it open files the server is still writing. Throws
    /// TimeoutException if the text never appears.
    /// </summary>
    internal static async Task WaitForLogLineAsync(ServerRunner server, string text)
    {
        for (var i = 0; i < 100; i++)
        {
            foreach (var file in Directory.GetFiles(Path.Combine(server.RootDir, "Data", "Logs"), "*.log"))
            {
                using var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                if ((await reader.ReadToEndAsync()).Contains(text))
                    return;
            }
            await Task.Delay(100);
        }
        throw new TimeoutException("No log line " + text);
    }

    /// <summary>
    /// Each call builds a service provider through CreateServicesAsync and asks NotificationService
    /// whether the key exists.
    /// </summary>
    private static async Task<bool> NotificationExistsAsync(ServerRunner server, string key) =>
        await (await server.CreateServicesAsync()).GetRequiredService<NotificationService>().NotificationExistsAsync(key, CancellationToken.None);

    [Fact]
    public async Task ANewerVersionAtStartBecomesASystemNotification()
    {
        using var stub = new VendorServicesStub("9.1.0.0");
        using var server = StartVersionCheckingAgainst(stub);

        // Waiting for this log line ensures the version check ran before any notification is
        // looked for.
        await WaitForLogLineAsync(server, "Latest version: 9.1.0.0");

        // The notification can appear after the log line, so poll up to 50 times, 100 ms apart,
        // before the final assert.
        for (var i = 0; i < 50 && !await NotificationExistsAsync(server, "CyveTor/NewUpdateAvailable/9.1.0.0"); i++)
            await Task.Delay(100);
        Assert.True(await NotificationExistsAsync(server, "CyveTor/NewUpdateAvailable/9.1.0.0"));
    }

    [Fact]
    public async Task TheRunningVersionAsTheLatestMakesNoNotification()
    {
        using var stub = new VendorServicesStub();
        using var server = StartVersionCheckingAgainst(stub);

        await WaitForLogLineAsync(server, "Latest version: 1.0.0.0");

        Assert.False(await NotificationExistsAsync(server, "CyveTor/NewUpdateAvailable/1.0.0.0"));
    }

    [Fact]
    public async Task ASignedInUsersErrorReportIsLoggedAndSentToTheVendor()
    {
        using var stub = new VendorServicesStub();
        using var server = ServerRunner.Start(new { web = new { authentication = new { type = "ManicTime" } }, publicServer = new { url = stub.Url } });
        var services = await server.CreateServicesAsync();
        // Creates an administrator through the ManicTime security service and logs in, so the
        // error report comes from a signed-in user.
        await services.GetRequiredService<SecurityServiceFactory>().Create("ManicTime").AddAdministratorAsync("admin@example.com", "First1pass", CancellationToken.None);
        await server.PostJsonAsync("ui-api/account/login", new { username = "admin@example.com", password = "First1pass", rememberMe = false });

        var response = await server.Client.PostAsync("ui-api/errorReport", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["email"] = "admin@example.com", ["comment"] = "The day view went blank", ["errorDetails"] = "TypeError: x is undefined"
        }));

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        await WaitForLogLineAsync(server, "Javascript error: TypeError: x is undefined");
        // Assert.Single requires that the stub saved exactly one report file. Its XML must carry
        // the client version, the comment and the error details.
        var report = await File.ReadAllTextAsync(Assert.Single(Directory.GetFiles(stub.ReportsDir)));
        Assert.Contains("<ClientVersion>S1.0.0.0</ClientVersion>", report);
        Assert.Contains("<Comment>The day view went blank</Comment>", report);
        Assert.Contains("<ErrorType>Javascript</ErrorType><Message>TypeError: x is undefined</Message>", report);
    }
}
