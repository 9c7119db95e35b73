/*
 * Runs the server in this process against a local web app (ExternalApisProgram) that answers the
 * GitHub and Atlassian calls from the shared `_data`, and drives the GitHub plug-in the way an
 * administrator and a user would. The flow is configure, then administrator sign-in at GitHub,
 * then repository settings, then the tag combinations the desktop client endpoint returns. Tests
 * change `_data` after configuring to add or edit issues, and the server sees them on its next
 * read of issues. `StartAsync` must come first in every test, because it creates and signs in the
 * administrator. The last test drives the Jira code exchange and token refresh directly.
 */
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.PluginApps.JiraPlugin;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Http.HttpRequestSending;
using Stubs;

namespace ManicTimeServer.Tests;

/// <summary>The plug-ins as the server loads them: the GitHub plug-in against the GitHub stand-in, and the Jira sign-in.</summary>
public sealed class PluginTests : IAsyncLifetime
{
    private const string ClientId = "Iv1.test";
    private const string ClientSecret = "app-secret";
    private readonly StubData _data = new();
    private readonly WebApplication _stub;
    /// <summary>
    /// Counts every request the stub app handles. The server's threads increment it through
    /// Interlocked while the scheduler test reads it to show that polling has stopped.
    /// </summary>
    private int _stubRequests;

    public PluginTests()
    {
        _data.GitHub.Apps.Add(new OAuthApp { ClientId = ClientId, ClientSecret = ClientSecret });
        // Account 1001 is the login used for the administrator sign-in. Account 1002 is the login
        // a user connects with in the assigned-issues test.
        _data.GitHub.Users.AddRange(new[] { new GitHubAccount(1001, "octo-admin"), new GitHubAccount(1002, "alice") });
        // The ids 2001 ("web") and 2002 ("api") are the values that the settings' repositoryList
        // selects.
        _data.GitHub.Repositories.AddRange(new[] { new GitHubRepository(2001, "octo-admin", "web", new[] { "alice" }), new GitHubRepository(2002, "octo-admin", "api", null) });
        _data.GitHub.Issues.AddRange(new[]
        {
            new GitHubIssue(3001, 2001, 1, "Login fails, sometimes", "open", new[] { "alice" }, DateTime.UtcNow.AddDays(-3), null),
            new GitHubIssue(3002, 2001, 2, "Dark theme", "open", Array.Empty<string>(), DateTime.UtcNow.AddDays(-3), null),
            new GitHubIssue(3003, 2001, 3, "Old crash", "closed", new[] { "octo-admin" }, DateTime.UtcNow.AddDays(-2), DateTime.UtcNow.AddDays(-2)),
            new GitHubIssue(3004, 2002, 1, "Rate limits", "open", new[] { "octo-admin" }, DateTime.UtcNow.AddDays(-3), null)
        });
        _data.Atlassian.Apps.Add(new OAuthApp { ClientId = "jira-app", ClientSecret = "jira-secret" });
        _data.Atlassian.Users.Add(new JiraAccount("5b10ac8d", "admin@example.com", "Admin"));
        _data.Atlassian.Sites.Add(new JiraSite("cloud-1", "example", "https://example.atlassian.net"));
        // Port 0 lets the OS choose a free port; the actual address is only known once the app has
        // started, through StubUrl.
        _stub = ExternalApisProgram.Create(new[] { "--urls", "http://127.0.0.1:0" }, new StubWorld(_data));
        // Counts each request as it passes through the stub's pipeline.
        _stub.Use((context, next) => { Interlocked.Increment(ref _stubRequests); return next(context); });
    }

    /// <summary>
    /// This is valid only after InitializeAsync, because the bound address of a port-0 app is
    /// resolved at start.
    /// </summary>
    private string StubUrl => _stub.Urls.First();

    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets fresh stub data and its own
    /// stub app, started here and disposed below.
    /// </summary>
    public Task InitializeAsync() => _stub.StartAsync();

    public async Task DisposeAsync() => await _stub.DisposeAsync();

    private async Task<ServerRunner> StartAsync(bool multitenancy = false, string recentUpdateInterval = null)
    {
        var server = ServerRunner.Start(new
        {
            web = new { authentication = new { type = "ManicTime" } },
            multitenancy = new { enabled = multitenancy },
            gitHub = new { url = StubUrl, apiUrl = StubUrl, recentUpdateInterval },
            jira = new { app = new { clientId = "jira-app", clientSecret = "jira-secret", redirectUri = "http://localhost/jira", authUrl = StubUrl + "/", apiUrl = StubUrl } }
        });
        // Adds the administrator through the services built over the settings and databases, not
        // over HTTP. The login afterwards makes later calls on server.Client act as that
        // administrator.
        var services = await server.CreateServicesAsync();
        await services.GetRequiredService<SecurityServiceFactory>().Create("ManicTime").AddAdministratorAsync("admin@example.com", "First1pass", CancellationToken.None);
        await AccountTests.LoginAsync(server, "admin@example.com", "First1pass");
        return server;
    }

    /// <summary>
    /// Parses the body whatever the status code, so error answers can also be inspected as JSON.
    /// </summary>
    private static async Task<JToken> GetAsync(ServerRunner server, string path) => JToken.Parse(await (await server.Client.GetAsync(path)).Content.ReadAsStringAsync());

    private static async Task<JToken> PostAsync(ServerRunner server, string path, object body) => JToken.Parse(await (await server.PostJsonAsync(path, body)).Content.ReadAsStringAsync());

    private static async Task<string[]> TagCombinationsAsync(ServerRunner server) =>
        (await server.SendAsync(3, HttpMethod.Get, "api/tagCombinationList")).Body["tagCombinations"].Select(t => (string)t).ToArray();

    /// <summary>Follows a sign-in action through the GitHub stand-in back to the server; where the browser lands.</summary>
    private static async Task<string> SignInAtGitHubAsync(ServerRunner server, string actionPath, string login)
    {
        // The action answers with the GitHub authorize URL, and the added login parameter tells
        // the stub which account signs in. HttpClient follows redirects by default, through the
        // server's callback to its final page.
        var response = await server.Client.GetAsync((string)(await GetAsync(server, actionPath))["url"] + "&login=" + login);
        // The path and query of the last request is where a browser would land; the query carries
        // messageType=error or success.
        return response.RequestMessage!.RequestUri!.PathAndQuery;
    }

    private static async Task ConfigureAsync(ServerRunner server, object settings)
    {
        // On a fresh server, configure answers with adminConnect as the next step. The
        // administrator sign-in then lands on the settings page, and only after that do the
        // settings apply.
        Assert.Equal("ui-api/github/adminConnect", (string)(await PostAsync(server, "ui-api/github/configure", new { clientId = ClientId, clientSecret = ClientSecret }))["url"]);
        Assert.Equal("/private/administration/connectionsConfiguration/github/settings", await SignInAtGitHubAsync(server, "ui-api/github/adminConnect", "octo-admin"));
        await PostAsync(server, "ui-api/github/settings", settings);
    }

    [Fact]
    public async Task GitHubIssuesOfTheChosenRepositoriesReachTheDesktopClients()
    {
        using var server = await StartAsync();
        // Before configuration the administrator has only the Configure action, and users have no
        // plug-in to connect.
        Assert.Equal("Configure", (string)(await GetAsync(server, "ui-api/pluginapps/admin"))[0]["actions"].Single()["name"]);
        Assert.Empty(await GetAsync(server, "ui-api/pluginapps/user"));
        var form = await GetAsync(server, "ui-api/github/configure");
        // The third field lists the callback URL to register with GitHub, built from the server's
        // own base address.
        Assert.Contains(server.Client.BaseAddress + "ui-api/github/callback", form["fields"][2]["value"].Select(v => (string)v));
        // Test connection reports its outcome only through messageType in the URL it returns.
        Assert.Contains("messageType=error", (string)(await PostAsync(server, "ui-api/github/testconnection", new { clientId = ClientId, clientSecret = "wrong" }))["url"]);
        Assert.Contains("messageType=success", (string)(await PostAsync(server, "ui-api/github/testconnection", new { clientId = ClientId, clientSecret = ClientSecret }))["url"]);

        await ConfigureAsync(server, new { repositoryList = Array.Empty<int>(), showClosed = true, closedWithinDays = 0, assigned = false, startingTags = "Dev, GitHub" });
        var settings = await GetAsync(server, "ui-api/github/settings");
        // The options are ordered by full name, so "api" comes before "web".
        Assert.Equal(new[] { "octo-admin/api", "octo-admin/web" }, settings["fields"][1]["options"].Select(o => (string)o["text"]));
        Assert.Equal("1", (string)settings["fields"][3]["value"]);
        // Each combination is the starting tags, then the repository name, then the title with
        // commas replaced, then "#" and the issue number. For example, issue 1 "Login fails,
        // sometimes" in web becomes "Dev, GitHub, web, Login fails  sometimes #1".
        Assert.Equal(new[] { "Dev, GitHub, web, Login fails  sometimes #1", "Dev, GitHub, web, Dark theme #2", "Dev, GitHub, api, Rate limits #1" }, await TagCombinationsAsync(server));

        await PostAsync(server, "ui-api/github/settings", new { repositoryList = new[] { 2001 }, showClosed = true, assigned = false });
        // Issue 3005 is added only to the stub. The count stays three until the update, so the
        // server serves its stored list rather than asking GitHub on each client request.
        _data.GitHub.Issues.Add(new GitHubIssue(3005, 2001, 4, "Export", "open", Array.Empty<string>(), DateTime.UtcNow.AddDays(-5), null));
        Assert.Equal(3, (await TagCombinationsAsync(server)).Length);
        // Makes the server read the issues again. Afterwards only web's issues show, including
        // closed #3 and the new #4.
        Assert.Equal(HttpStatusCode.OK, (await server.Client.PostAsync("ui-api/pluginapps/update", null)).StatusCode);
        Assert.Equal(new[] { "web, Login fails  sometimes #1", "web, Dark theme #2", "web, Old crash #3", "web, Export #4" }, await TagCombinationsAsync(server));
    }

    [Fact]
    public async Task AWrongSecretFailsTheSignInAndANewOneIsSavedOnlyOnceConfirmedAndRemovingLeavesTheServersList()
    {
        using var server = await StartAsync();
        await server.PostJsonAsync("ui-api/tags/edit", new { sourceType = "service" });
        await server.SendAsync(3, HttpMethod.Post, "api/tagCombinationList", new { tagCombinations = new[] { "Support" } });
        // Configure accepts a wrong secret; the failure only shows when the administrator signs in
        // at GitHub.
        Assert.Equal("ui-api/github/adminConnect", (string)(await PostAsync(server, "ui-api/github/configure", new { clientId = ClientId, clientSecret = "wrong" }))["url"]);
        Assert.Contains("messageType=error", await SignInAtGitHubAsync(server, "ui-api/github/adminConnect", "octo-admin"));

        var changed = await PostAsync(server, "ui-api/github/configure", new { clientId = ClientId, clientSecret = ClientSecret });
        Assert.Equal("ui-api/github/editconfiguration", (string)changed["url"]);
        Assert.NotNull((string)changed["warning"]);
        Assert.Equal("wrong", (string)(await GetAsync(server, "ui-api/github/configure"))["fields"][1]["value"]);
        await PostAsync(server, "ui-api/github/editconfiguration", new { clientId = ClientId, clientSecret = ClientSecret });
        Assert.Equal("/private/administration/connectionsConfiguration/github/settings", await SignInAtGitHubAsync(server, "ui-api/github/adminConnect", "octo-admin"));
        await PostAsync(server, "ui-api/github/settings", new { assigned = false });
        Assert.Equal(new[] { "Support", "web, Login fails  sometimes #1", "web, Dark theme #2", "api, Rate limits #1" }, await TagCombinationsAsync(server));

        // After removal only the client-posted "Support" remains, and the administrator's list is
        // back to Configure.
        Assert.Equal("remove", (string)(await PostAsync(server, "ui-api/github/remove", new { }))["type"]);
        Assert.Equal(new[] { "Support" }, await TagCombinationsAsync(server));
        Assert.Equal("Configure", (string)(await GetAsync(server, "ui-api/pluginapps/admin"))[0]["actions"].Single()["name"]);
    }

    [Fact]
    public async Task AssignedIssuesFollowTheGitHubAccountAUserConnects()
    {
        using var server = await StartAsync();
        // With assigned=true, only issues assigned to the account a user connects are served. The
        // administrator's sign-in does not count, so the list is empty even though account 1001
        // has open issue 3004.
        await ConfigureAsync(server, new { assigned = true });
        Assert.Empty(await TagCombinationsAsync(server));
        Assert.Equal("ui-api/github/getoauthuri", (string)(await GetAsync(server, "ui-api/pluginapps/user"))[0]["actions"].Single()["url"]);

        // The user connects account 1002 and lands on their connections page. Of the open issues,
        // only 3001 is assigned to that login.
        Assert.Equal("/private/administration/myConnections", await SignInAtGitHubAsync(server, "ui-api/github/getoauthuri", "alice"));
        Assert.True((bool)(await GetAsync(server, "ui-api/pluginapps/user"))[0]["isConnected"]);
        Assert.Equal(new[] { "web, Login fails  sometimes #1" }, await TagCombinationsAsync(server));

        // Disconnecting drops that account's issues from the served list.
        await server.PostJsonAsync("ui-api/github/disconnect", new { });
        Assert.False((bool)(await GetAsync(server, "ui-api/pluginapps/user"))[0]["isConnected"]);
        Assert.Empty(await TagCombinationsAsync(server));
    }

    [Fact]
    public async Task WithMultitenancyEachTenantConnectsItsOwnGitHubAccountAndIssues()
    {
        // With multitenancy, the GitHub connect action appears in the user's own list, and its
        // sign-in returns to the user's connections settings rather than the administration page.
        using var server = await StartAsync(multitenancy: true);
        await PostAsync(server, "ui-api/github/configure", new { clientId = ClientId, clientSecret = ClientSecret });
        Assert.Equal("ui-api/github/adminConnect", (string)(await GetAsync(server, "ui-api/pluginapps/user"))[0]["actions"].Single()["url"]);
        Assert.Equal("/private/administration/myConnections/github/settings", await SignInAtGitHubAsync(server, "ui-api/github/adminConnect", "octo-admin"));
        // Repository 2002 with assigned=true leaves only issue 3004, which is assigned to account
        // 1001.
        await PostAsync(server, "ui-api/github/settings", new { repositoryList = new[] { 2002 }, assigned = true });
        Assert.Equal(new[] { "api, Rate limits #1" }, await TagCombinationsAsync(server));

        // A second issue in the same repository, also assigned to account 1001, appears after the
        // explicit update.
        _data.GitHub.Issues.Add(new GitHubIssue(3005, 2002, 2, "Retries", "open", new[] { "octo-admin" }, DateTime.UtcNow, null));
        await server.Client.PostAsync("ui-api/pluginapps/update", null);
        Assert.Equal(new[] { "api, Rate limits #1", "api, Retries #2" }, await TagCombinationsAsync(server));
        await server.PostJsonAsync("ui-api/github/disconnect", new { });
        Assert.Empty(await TagCombinationsAsync(server));
    }

    [Fact]
    public async Task TheSchedulerReadsRecentlyUpdatedIssuesUntilTheServerStops()
    {
        // Half a second as a TimeSpan string, so the scheduler reads recently updated issues
        // without an explicit update call.
        using var server = await StartAsync(recentUpdateInterval: "00:00:00.5");
        await ConfigureAsync(server, new { assigned = false, repositoryList = new[] { 2002 } });
        _data.GitHub.Issues.Add(new GitHubIssue(3005, 2002, 2, "Retries", "open", Array.Empty<string>(), DateTime.UtcNow, null));
        // The record copy replaces issue 3004 with a new title and a current UpdatedAt, so it
        // counts as recently updated.
        _data.GitHub.Issues[3] = _data.GitHub.Issues[3] with { Title = "Rate limits v2", UpdatedAt = DateTime.UtcNow };
        // Polls for up to 50 × 100 ms = 5 s, and stops as soon as two combinations are served;
        // before the changes "api" had one.
        for (var i = 0; i < 50 && (await TagCombinationsAsync(server)).Length < 2; i++)
            await Task.Delay(100);
        Assert.Equal(new[] { "api, Rate limits v2 #1", "api, Retries #2" }, await TagCombinationsAsync(server));

        // the restarted server reads no more issues once GitHub is removed; a scheduler left running would
        server.Restart();
        // Run creates a new HttpClient on restart, so the administrator must sign in again.
        await AccountTests.LoginAsync(server, "admin@example.com", "First1pass");
        await server.PostJsonAsync("ui-api/github/remove", new { });
        // The first delay lets requests already under way finish. The second spans three 0.5 s
        // intervals with no request allowed to reach the stub.
        await Task.Delay(300);
        var requests = _stubRequests;
        await Task.Delay(1500);
        Assert.Equal(requests, _stubRequests);
    }

    [Fact]
    public async Task JiraSignInExchangesItsCodeAndRefreshesTheTokenBeforeItExpires()
    {
        using var server = await StartAsync();
        // Built over the server's own AppSettings, so the credentials it saves can be read back
        // from the settings snapshot.
        var jira = new JiraAuthentication(new HttpRequestSenderCache(), server.AppSettings);
        // Redirects are not followed, so the stub's Location header, which carries the code, can
        // be read.
        using var stubClient = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        // The query looks like "?code=X&state=s"; element 0 of the split is "?code=X", and [6..]
        // drops the six characters of "?code=".
        var code = (await stubClient.GetAsync($"{StubUrl}/authorize?client_id=jira-app&redirect_uri=http://localhost/jira&state=s")).Headers.Location!.Query.Split('&')[0][6..];

        // The exchange stores the site's cloud id and the account id, which is checked as
        // Username.
        Assert.True(await jira.GetCredentialsFromCodeAsync(code));
        var credentials = server.AppSettings.GetSnapshot().GetJiraCredentials();
        Assert.Equal(("cloud-1", "5b10ac8d"), (credentials.CloudId, credentials.Username));
        // Exchanging the same code a second time is refused, and the refusal surfaces as a
        // JiraApiException whose message contains Forbidden.
        Assert.Contains("Forbidden", (await Assert.ThrowsAsync<JiraApiException>(() => jira.GetCredentialsFromCodeAsync(code))).Message);

        // A freshly issued token is kept unchanged.
        await jira.EnsureAuthenticatedAsync();
        Assert.Equal(credentials.AccessToken, server.AppSettings.GetSnapshot().GetJiraCredentials().AccessToken);
        using (var updater = await server.AppSettings.GetUpdaterForGlobalScopeAsync())
        {
            // Sets an expiry four minutes away, which the next EnsureAuthenticatedAsync treats as
            // due for refresh. Disposing the updater ends the update after the commit.
            updater.SetJiraCredentials(credentials with { ExpiresAt = DateTime.UtcNow.AddMinutes(4) });
            await updater.CommitAsync();
        }
        await jira.EnsureAuthenticatedAsync();
        Assert.NotEqual(credentials.AccessToken, server.AppSettings.GetSnapshot().GetJiraCredentials().AccessToken);
        // After the refresh, the old refresh token is refused with invalid_grant.
        Assert.Contains("invalid_grant", (await Assert.ThrowsAsync<JiraApiException>(() => jira.GetCredentialsFromRefreshTokenAsync(credentials.RefreshToken))).Message);
    }
}
