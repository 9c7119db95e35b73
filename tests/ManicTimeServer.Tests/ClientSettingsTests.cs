/*
 * Checks the settings a signed-in desktop client reads from api/clientSettings. Entity tags answer
 * unchanged reads with 304, and a user's profile changes the served settings and their tag.
 * Passwords are never returned in plain text, and deleting the profile brings back the original
 * tag. A second test imports a legacy XML deployment file into a profile and checks the mapped
 * values.
 */
using System.Net;
using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;

namespace ManicTimeServer.Tests;

public class ClientSettingsTests
{
    /// <summary>
    /// Sends If-None-Match when a tag is given; an empty body, as with 304, yields null settings.
    /// </summary>
    private static async Task<(HttpResponseMessage Response, JObject Settings)> GetSettingsAsync(ServerRunner server, string ifNoneMatch = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "api/clientSettings");
        if (ifNoneMatch != null)
            request.Headers.IfNoneMatch.Add(EntityTagHeaderValue.Parse(ifNoneMatch));
        var response = await server.Client.SendAsync(request);
        var content = await response.Content.ReadAsStringAsync();
        return (response, content.Length == 0 ? null : JObject.Parse(content));
    }

    [Fact]
    public async Task ClientsGetTheSettingsOfTheirProfileWithAnETagThatChangesWithIt()
    {
        using var server = await ClientApi.StartSignedInAsync();

        var (response, settings) = await GetSettingsAsync(server);
        var etag = response.Headers.ETag!.ToString();
        // Before any profile exists the client gets the defaults: a 300-second sync interval and
        // "forbid" as the override mode.
        Assert.Equal(300, (int)settings["server"]!["syncInterval"]!);
        Assert.Equal("forbid", (string)settings["_override"]);
        // The tag is echoed in a custom header too.
        Assert.Equal(etag, response.Headers.GetValues("ManicTime-Env-ClientSettings-ETag").Single());
        // Asking again with the same tag yields 304 and no body.
        Assert.Equal(HttpStatusCode.NotModified, (await GetSettingsAsync(server, etag)).Response.StatusCode);

        // A profile for user 1, the signed-in administrator, with a 60-second interval and a
        // password.
        var profile = new { name = "Me", enabled = true, userIds = new[] { 1 }, settings = new { server = new { syncInterval = 60, password = "secret" } } };
        Assert.Equal(HttpStatusCode.NoContent, (await server.PostJsonAsync("ui-api/clientSettings/me", profile)).StatusCode);
        (response, settings) = await GetSettingsAsync(server, etag);
        // The old tag no longer matches, so the new settings come back with 200.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal(60, (int)settings["server"]!["syncInterval"]!);
        // The client receives the password only in a form other than the plain text.
        Assert.NotEqual("secret", (string)settings["server"]!["password"]);
        // The UI reads the password masked.
        Assert.Equal("******", (string)JObject.Parse(await server.Client.GetStringAsync("ui-api/clientSettings/me"))["settings"]!["server"]!["password"]);

        Assert.Equal(HttpStatusCode.NoContent, (await server.Client.DeleteAsync("ui-api/clientSettings/me")).StatusCode);
        // With the profile gone the tag is the original one again, so it follows the settings'
        // content.
        Assert.Equal(etag, (await GetSettingsAsync(server)).Response.Headers.ETag!.ToString());
    }

    [Fact]
    public async Task ALegacyXmlDeploymentFileIsImportedIntoAProfile()
    {
        using var server = await ClientApi.StartSignedInAsync();
        const string xml = "<ManicTimeSettings><Upgrade><Check>false</Check></Upgrade><TimelinePublisher><PublishInterval>120</PublishInterval></TimelinePublisher>"
                           + "<Servers><Server><Url>http://tracker.example:8080</Url><Username>u</Username><Password>p</Password><PublishScreenshots>true</PublishScreenshots></Server></Servers></ManicTimeSettings>";

        // An unknown profile name yields 404 before the XML is read.
        Assert.Equal(HttpStatusCode.NotFound, (await server.Client.PostAsync("ui-api/clientSettings/nobody/importXml", new StringContent(xml))).StatusCode);
        // A document without the expected root is rejected with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await server.Client.PostAsync("ui-api/clientSettings/everyone/importXml", new StringContent("<Other/>"))).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await server.Client.PostAsync("ui-api/clientSettings/everyone/importXml", new StringContent(xml))).StatusCode);

        var settings = (await GetSettingsAsync(server)).Settings;
        // Upgrade/Check maps to automatic version checking, and PublishInterval maps to the sync
        // interval.
        Assert.False((bool)settings["automaticVersionCheck"]!["enabled"]!);
        Assert.Equal("http://tracker.example:8080", (string)settings["server"]!["url"]);
        Assert.Equal(120, (int)settings["server"]!["syncInterval"]!);
        // The imported password is not served in plain text either.
        Assert.NotEqual("p", (string)settings["server"]!["password"]);
    }
}
