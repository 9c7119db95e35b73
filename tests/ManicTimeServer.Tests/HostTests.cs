/*
 * Starts a server per test and checks host behaviour over HTTP: the startup state endpoint, how
 * "/" answers depending on the Accept header, the Min-Server-Version request check, and the HTML
 * page served for an unmatched path.
 */
using System.Net;
using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;

namespace ManicTimeServer.Tests;

public class HostTests
{
    [Fact]
    public async Task ServerStartingStateIsStartedOnceStartupServicesRan()
    {
        using var server = ServerRunner.Start();

        var state = await server.GetJsonAsync<JObject>("serverStarting/getState");

        // "started" is expected as soon as Start returns.
        Assert.Equal("started", (string)state["state"]);
    }

    [Fact]
    public async Task RootIsTheApiHomeForApiRequestsOnly()
    {
        using var server = ServerRunner.Start();

        var apiRequest = new HttpRequestMessage(HttpMethod.Get, "/");
        // Only this vendor media type makes "/" answer with the API home, which reports apiVersion
        // 2 and a Server-Version header.
        apiRequest.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/vnd.manictime.v2+json"));
        var apiResponse = await server.Client.SendAsync(apiRequest);
        var browserRequest = new HttpRequestMessage(HttpMethod.Get, "/");
        // A browser-style Accept header gets no API home from "/", and the test expects 404 for
        // it.
        browserRequest.Headers.Accept.ParseAdd("text/html, */*");
        var browserResponse = await server.Client.SendAsync(browserRequest);

        Assert.Equal(2, (int)JObject.Parse(await apiResponse.Content.ReadAsStringAsync())["apiVersion"]);
        Assert.True(apiResponse.Headers.Contains("Server-Version"));
        Assert.Equal(HttpStatusCode.NotFound, browserResponse.StatusCode);
    }

    [Fact]
    public async Task MinServerVersionAboveTheServersIsRefused()
    {
        using var server = ServerRunner.Start();

        var tooNew = new HttpRequestMessage(HttpMethod.Get, "/api");
        // A minimum far above the server's version must give 412 Precondition Failed, while 0.1,
        // below it, lets the request through with 200.
        tooNew.Headers.Add("Min-Server-Version", "999.0");
        var old = new HttpRequestMessage(HttpMethod.Get, "/api");
        old.Headers.Add("Min-Server-Version", "0.1");

        Assert.Equal(HttpStatusCode.PreconditionFailed, (await server.Client.SendAsync(tooNew)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await server.Client.SendAsync(old)).StatusCode);
    }

    [Fact]
    public async Task AnEmptyNotFoundGetsTheErrorPage()
    {
        using var server = ServerRunner.Start();

        // The path matches nothing, so the 404 has no body of its own, and the test expects an
        // HTML page naming the status code.
        var response = await server.Client.GetAsync("/no/such/page");

        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
        Assert.Equal("text/html", response.Content.Headers.ContentType?.MediaType);
        Assert.Contains("404 NotFound", await response.Content.ReadAsStringAsync());
    }
}
