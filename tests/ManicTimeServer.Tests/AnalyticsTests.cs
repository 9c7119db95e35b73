using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.Users;

namespace ManicTimeServer.Tests;

/// <summary>
/// The team reports of ui-api/analytics over the computer usage two users' desktop clients publish (the Test-User
/// header names them): Bea, an administrator, works Monday 8:00-16:30 with a break, Tuesday 10:00-15:00, and not on
/// Wednesday; Ed (archived over the one seat) works Monday 9:00-17:00 and stops using the server. The settings keep
/// a new server's defaults: active time is work time, 8 expected hours, presence required from 9:30 to 15:30.
/// </summary>
public class AnalyticsTests
{
    private const string Bea = "bea;Bea Boss";
    private const string Ed = "ed;Ed Worker";
    private const string Range = "from=2026-12-07&to=2026-12-09";

    private sealed class Team : IDisposable
    {
        public ServerRunner Server { get; init; }

        public async Task<HttpResponseMessage> SendAsync(string user, HttpMethod method, string path, object body = null, string environmentId = null)
        {
            var request = new HttpRequestMessage(method, path) { Headers = { { "Test-User", user } } };
            if (environmentId != null)
            {
                request.Headers.Add("Accept", "application/vnd.manictime.v3+json");
                request.Headers.Add("ManicTime-Env-EnvironmentId", environmentId);
                request.Headers.Add("ManicTime-Env-DeviceName", environmentId.ToUpperInvariant());
            }
            if (body != null)
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, environmentId == null ? "application/json" : "application/vnd.manictime.v3+json");
            return await Server.Client.SendAsync(request);
        }

        public async Task<JToken> GetAsync(string path, string user = Bea)
        {
            var response = await SendAsync(user, HttpMethod.Get, path);
            var text = await response.Content.ReadAsStringAsync();
            Assert.True(response.IsSuccessStatusCode, $"{path}: {(int)response.StatusCode} {text}");
            return JToken.Parse(text);
        }

        /// <summary>Publishes a computer-usage timeline of the user's device: each (start, end, active) an activity of that day.</summary>
        public async Task PublishUsageAsync(string user, string environmentId, params (string Start, string End, bool IsActive)[] activities)
        {
            (await SendAsync(user, HttpMethod.Post, "api/timelines", new { timelineKey = "usage-" + environmentId, name = "Computer usage", schema = new { name = "ManicTime/ComputerUsage" } },
                environmentId)).EnsureSuccessStatusCode();
            var changes = activities.Select(a => new { entityType = "activity", values = new { isActive = a.IsActive, timeInterval = new { start = a.Start + "+01:00", end = a.End + "+01:00" } } });
            (await SendAsync(user, HttpMethod.Post, $"api/timelines/usage-{environmentId}/changes", new { lastChangeId = (string)null, changes }, environmentId)).EnsureSuccessStatusCode();
        }

        public void Dispose() => Server.Dispose();
    }

    private static async Task<Team> StartAsync()
    {
        var team = new Team { Server = ServerRunner.Start(null, "-testmode") };
        await team.SendAsync(Bea, HttpMethod.Get, "ui-api/leaveType/all");
        await team.SendAsync(Ed, HttpMethod.Get, "ui-api/leaveType/all");
        var services = await team.Server.CreateServicesAsync();
        var bea = (await services.GetRequiredService<IUserDatabase>().GetAllUsersAsync(CancellationToken.None)).Single(u => u.Username == "bea");
        await services.GetRequiredService<ServerRoleDatabase>().AddMembersAsync(new ResourceRoleKey(ResourceKey.Server, ServerRole.Administrator.ServerRoleId), CancellationToken.None, bea.UserId);

        await team.PublishUsageAsync(Bea, "pc-bea",
            ("2026-12-07T08:00:00", "2026-12-07T12:00:00", true), ("2026-12-07T12:00:00", "2026-12-07T12:30:00", false), ("2026-12-07T12:30:00", "2026-12-07T16:30:00", true),
            ("2026-12-08T10:00:00", "2026-12-08T15:00:00", true));
        await team.PublishUsageAsync(Ed, "pc-ed", ("2026-12-07T09:00:00", "2026-12-07T17:00:00", true));
        return team;
    }

    [Fact]
    public async Task TheDashboardWeighsWorkTimeAgainstTheExpectedTimeOfTheDaysEachUserShouldWork()
    {
        using var team = await StartAsync();

        var dashboard = await team.GetAsync($"ui-api/analytics/dashboard?{Range}&today=2026-12-10");

        // a new server counts active time as work time. Bea: 8 h + 5 h against 3 x 8 h; Ed: 8 h against his one day before he stopped
        Assert.Equal((8 + 5 + 8) * 3600, (long)dashboard["actualWorkTime"]);
        Assert.Equal(4 * 8 * 3600, (long)dashboard["requiredWorkTime"]);
        Assert.Equal(3, (int)dashboard["noOfWorkDaysWorked"]);
        Assert.Equal(1, (int)dashboard["noOfWorkDaysNotWorked"]);
        Assert.Equal(1, (int)dashboard["noOfLateArrivalDays"]);
        Assert.Equal("Bea Boss", (string)dashboard["mostOnTheJob"]["name"]);
    }
}
