using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.Users;

namespace ManicTimeServer.Tests;

/// <summary>
/// A server in test mode whose users the Test-User header names ("key;display name"), called as the web UI calls it,
/// or as the desktop client of a device when an environment id is given.
/// </summary>
public sealed class TestUsersServer : IDisposable
{
    private TestUsersServer(ServerRunner server, string defaultUser)
    {
        Server = server;
        DefaultUser = defaultUser;
    }

    public ServerRunner Server { get; }

    /// <summary>The user of the calls that name none.</summary>
    public string DefaultUser { get; }

    /// <summary>Starts the server; the users come in the order given (the first takes the one seat), and the administrator gets the Administrator role.</summary>
    public static async Task<TestUsersServer> StartAsync(object settings, string administrator, params string[] users)
    {
        // -testmode is what makes the Test-User header name the caller. The administrator becomes
        // the default user.
        var server = new TestUsersServer(ServerRunner.Start(settings, "-testmode"), administrator);
        foreach (var user in users)
            await server.SendAsync(user, HttpMethod.Get, "ui-api/leaveType/all");
        var services = await server.Server.CreateServicesAsync();
        // Usernames are the key before ';'. Single throws unless the administrator is also among
        // the users, since only a call makes a user.
        var admin = (await services.GetRequiredService<IUserDatabase>().GetAllUsersAsync(CancellationToken.None)).Single(u => u.Username == administrator.Split(';')[0]);
        // The role is added straight through the role database, not through an API call.
        await services.GetRequiredService<ServerRoleDatabase>().AddMembersAsync(new ResourceRoleKey(ResourceKey.Server, ServerRole.Administrator.ServerRoleId), CancellationToken.None, admin.UserId);
        return server;
    }

    public async Task<HttpResponseMessage> SendAsync(string user, HttpMethod method, string path, object body = null, string environmentId = null)
    {
        var request = new HttpRequestMessage(method, path) { Headers = { { "Test-User", user } } };
        if (environmentId != null)
        {
            // A given environment id makes the call come from a desktop client. For example,
            // "dev-1" becomes device "DEV-1".
            request.Headers.Add("Accept", "application/vnd.manictime.v3+json");
            request.Headers.Add("ManicTime-Env-EnvironmentId", environmentId);
            request.Headers.Add("ManicTime-Env-DeviceName", environmentId.ToUpperInvariant());
        }
        // HttpContent is sent as it is. Any other body is serialized as JSON, with the media type
        // matching the kind of caller.
        if (body is HttpContent content)
            request.Content = content;
        else if (body != null)
            request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, environmentId == null ? "application/json" : "application/vnd.manictime.v3+json");
        return await Server.Client.SendAsync(request);
    }

    /// <summary>Calls and asserts success; the answer's JSON, dates left as text.</summary>
    public async Task<JToken> CallAsync(HttpMethod method, string path, object body = null, string user = null, string environmentId = null)
    {
        var response = await SendAsync(user ?? DefaultUser, method, path, body, environmentId);
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{path}: {(int)response.StatusCode} {text}");
        // Dates stay as text, so offsets such as +01:00 compare exactly as sent. An empty body
        // gives null.
        return text.Length == 0 ? null : JsonConvert.DeserializeObject<JToken>(text, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
    }

    public Task<JToken> GetAsync(string path, string user = null) => CallAsync(HttpMethod.Get, path, user: user);

    public Task<JToken> PostAsync(string path, object body = null, string user = null) => CallAsync(HttpMethod.Post, path, body, user);

    /// <summary>Makes a timeline of the user's device (a server timeline when no key is given) and adds the changes; returns its key and last change id.</summary>
    public async Task<(string Key, string LastChangeId)> PublishAsync(string user, string environmentId, string timelineKey, string schema, object[] changes,
        object properties = null)
    {
        var timeline = await CallAsync(HttpMethod.Post, "api/timelines", new { timelineKey, name = schema, schema = new { name = schema }, properties }, user, environmentId);
        var key = (string)timeline["timelineKey"];
        // With no changes there is no second call, and the last change id is null.
        if (changes.Length == 0)
            return (key, null);
        // A null lastChangeId is accepted only on a timeline that has no changes yet (see the 409
        // in TimelineTests).
        var added = await CallAsync(HttpMethod.Post, $"api/timelines/{key}/changes", new { lastChangeId = (string)null, changes }, user, environmentId);
        return (key, (string)added["lastChangeId"]);
    }

    public void Dispose() => Server.Dispose();
}
