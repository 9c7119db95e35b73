/*
 * Checks that a client stores its stopwatch state for its own environment, reads it back, and gets
 * 204 when no state exists for the environment asked.
 */
using System.Net;
using Newtonsoft.Json.Linq;

namespace ManicTimeServer.Tests;

public class ClientStateTests
{
    [Fact]
    public async Task AClientReportsItsStopwatchAndReadsItBack()
    {
        using var server = await ClientApi.StartSignedInAsync();

        // No state has been posted yet, so the read is empty.
        Assert.Equal(HttpStatusCode.NoContent, (await server.Client.GetAsync("api/clientState")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await server.PostJsonAsync("api/clientState", new { startTime = "2024-05-01T10:00:00+02:00", tags = new[] { "Project", "Task" } })).StatusCode);

        var state = JObject.Parse(await server.Client.GetStringAsync("api/clientState"));
        Assert.Equal(new[] { "Project", "Task" }, state["tags"]!.Select(t => (string)t));
        // State is kept per environment; another environment id has none.
        Assert.Equal(HttpStatusCode.NoContent, (await server.Client.GetAsync("api/clientState?environmentId=other")).StatusCode);
    }
}
