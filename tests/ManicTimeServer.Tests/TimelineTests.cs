/*
 * Exercises the client timeline API and the web UI views built on it. Tests create timelines
 * through the v3 and v2 API, post changes or activity updates and read them back, checking the
 * status codes for duplicate keys, unknown schemas, stale change ids and unknown entities. The
 * change test runs on SQLite and on a freshly recreated PostgreSQL database. Further tests cover
 * the tag combination list and its ETag, the tag editor's renames and deletes, merging a device's
 * tag timeline into the server tag timeline, and timeline error messages. The helpers build change
 * batches whose entity ids follow posting order.
 */
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Npgsql;
using Oblatix.ManicTime.Server;

namespace ManicTimeServer.Tests;

public class TimelineTests
{
    /// <summary>
    /// lastChangeId is null for a timeline's first batch and otherwise must be the id returned by
    /// the previous batch.
    /// </summary>
    private static object Changes(string lastChangeId, params object[] changes) => new { lastChangeId, changes };

    /// <summary>
    /// A tag activity points at a group list by that list's entity id.
    /// </summary>
    private static object Activity(int groupListId, string start, string end) =>
        new { entityType = "activity", values = new { groupListId, timeInterval = new { start, end } } };

    [Fact]
    public async Task V3TimelinesAreMadeAndListedAndRefusedAsTheCodeSays()
    {
        using var server = await ClientApi.StartSignedInAsync(new { general = new { minRepublishTime = "00:00:00" } });
        var post = (object body) => server.SendAsync(3, HttpMethod.Post, "api/timelines", body);

        // 200 for a new key, 409 for the same key again, 422 for a schema the server does not
        // know.
        Assert.Equal(200, (await post(new { timelineKey = "apps-1", name = "Apps", schema = new { name = "ManicTime/Applications" } })).Status);
        Assert.Equal(409, (await post(new { timelineKey = "apps-1", name = "Apps", schema = new { name = "ManicTime/Applications" } })).Status);
        Assert.Equal(422, (await post(new { timelineKey = "x-1", name = "X", schema = new { name = "Nope/Nope" } })).Status);
        // a republish that is refused keeps the timeline
        Assert.Equal(422, (await post(new { timelineKey = "apps-1", name = "Apps", republish = true, schema = new { name = "Nope/Nope" } })).Status);
        // A keyless timeline is refused with 400 unless its schema is ManicTime/Tags; then it
        // becomes the server tag timeline with a key chosen by the server.
        Assert.Equal(400, (await post(new { name = "X", schema = new { name = "ManicTime/Applications" } })).Status);
        var serverTag = await post(new { name = "Tags", schema = new { name = "ManicTime/Tags" } });
        Assert.True((bool)serverTag.Body["isServerTag"]);
        // A second keyless Tags timeline is refused with 409.
        Assert.Equal(409, (await post(new { name = "Tags", schema = new { name = "ManicTime/Tags" } })).Status);

        var list = (await server.SendAsync(3, HttpMethod.Get, "api/timelines")).Body["timelines"];
        // The listing holds both timelines; order is not fixed, so both sides are sorted.
        Assert.Equal(new[] { "apps-1", (string)serverTag.Body["timelineKey"] }.Order(), list.Select(t => (string)t["timelineKey"]).Order());
        Assert.Equal("TESTPC", (string)list.Single(t => (string)t["timelineKey"] == "apps-1")["environment"]["deviceDisplayName"]);
    }

    [Theory]
    [InlineData("SQLite")]
    [InlineData("PostgreSql")]
    public async Task ChangesAreAddedInOrderAndReadBackFromAChangeId(string provider)
    {
        // The same checks run against SQLite and PostgreSQL.
        using var server = provider == "SQLite" ? await ClientApi.StartSignedInAsync() : await StartOnPostgreSqlAsync();
        await server.SendAsync(3, HttpMethod.Post, "api/timelines", new { timelineKey = "tags-1", name = "Tags", schema = new { name = "ManicTime/Tags" } });
        var changes = (object body) => server.SendAsync(3, HttpMethod.Post, "api/timelines/tags-1/changes", body);

        var first = await changes(Changes(null,
            new { entityType = "group", values = new { name = "ProjectA" } },
            new { entityType = "groupList", values = new { groupIds = new[] { 1 } } },
            Activity(2, "2026-12-09T09:00:00+01:00", "2026-12-09T10:00:00+01:00")));
        // Entity ids follow posting order: group 1, group list 2 (which names group 1) and
        // activity 3 (which names list 2).
        Assert.Equal(new[] { 1, 2, 3 }, first.Body["changes"].Select(c => (int)c["entityId"]));
        var lastChangeId = (string)first.Body["lastChangeId"];

        // A null lastChangeId on a timeline that already has changes gets 409.
        Assert.Equal(409, (await changes(Changes(null, new { entityType = "group", values = new { name = "B" } }))).Status);
        Assert.Equal(422, (await changes(Changes(lastChangeId, new { entityType = "banana", values = new { } }))).Status);
        // Deleting an entity id the timeline does not have gets 422, while deleting activity 3
        // succeeds.
        Assert.Equal(422, (await changes(Changes(lastChangeId, new { entityType = "activity", entityId = 99, isDeleted = true }))).Status);
        Assert.Equal(200, (await changes(Changes(lastChangeId, new { entityType = "activity", entityId = 3, isDeleted = true }))).Status);

        // Reading after the first batch's id returns only the deletion.
        var after = (await server.SendAsync(3, HttpMethod.Get, $"api/timelines/tags-1/changes?afterChangeId={lastChangeId}")).Body;
        Assert.Equal(3, (int)after["changes"].Single()["entityId"]);
        Assert.True((bool)after["changes"].Single()["isDeleted"]);
        var all = (await server.SendAsync(3, HttpMethod.Get, "api/timelines/tags-1/changes")).Body;
        // The activity keeps its +01:00 offset as posted.
        Assert.Equal("2026-12-09T09:00:00+01:00", (string)all["changes"][2]["values"]["timeInterval"]["start"]);
        // Three changes from the first batch plus the deletion; the refused batches added none.
        Assert.Equal(4, all["changes"].Count());
    }

    private static async Task<ServerRunner> StartOnPostgreSqlAsync()
    {
        // The PostgreSQL tests need this environment variable and fail at once without it.
        var connectionString = Environment.GetEnvironmentVariable("MANICTIME_TEST_POSTGRES")
            ?? throw new InvalidOperationException("MANICTIME_TEST_POSTGRES names the PostgreSQL server of the tests (see .ci/run).");
        // Connects to the postgres maintenance database to drop and recreate both test databases,
        // so every run starts empty; WITH (FORCE) drops them even if connections are still open.
        await using (var admin = new NpgsqlConnection(connectionString + ";Database=postgres"))
        {
            await admin.OpenAsync();
            foreach (var database in new[] { "mts_tl_core", "mts_tl_reports" })
            {
                await new NpgsqlCommand($"DROP DATABASE IF EXISTS {database} WITH (FORCE)", admin).ExecuteNonQueryAsync();
                await new NpgsqlCommand($"CREATE DATABASE {database}", admin).ExecuteNonQueryAsync();
            }
        }
        // The core database and the reporting database are separate databases on the same server.
        var server = ServerRunner.Start(new
        {
            web = new { authentication = new { type = "ManicTime" } },
            database = new { provider = "PostgreSql", connectionString = connectionString + ";Database=mts_tl_core" },
            reporting = new { database = new { connectionString = connectionString + ";Database=mts_tl_reports" } }
        });
        var services = await server.CreateServicesAsync();
        await services.GetRequiredService<Oblatix.ManicTime.Server.Security.SecurityServiceFactory>().Create("ManicTime").AddAdministratorAsync("admin@example.com", "First1pass", CancellationToken.None);
        await AccountTests.LoginAsync(server, "admin@example.com", "First1pass");
        // The environment header goes on every client request, as for the SQLite server.
        server.Client.DefaultRequestHeaders.Add("ManicTime-Env-EnvironmentId", ClientApi.Environment);
        return server;
    }

    [Fact]
    public async Task V2DevicesPublishActivityUpdatesByTheirOwnIdsAndReadThemBack()
    {
        using var server = await ClientApi.StartSignedInAsync(new { general = new { minRepublishTime = "00:00:00" } });
        var environment = new { databaseId = "db-1", deviceName = "DESK" };
        // A v2 Applications timeline with the GroupList generic type is refused with 422; the
        // Group type is accepted below.
        Assert.Equal(422, (await server.SendAsync(2, HttpMethod.Post, "api/timelines", new
        {
            timelineKey = "apps-2", name = "Apps", clientEnvironment = environment,
            timelineType = new { typeName = "ManicTime/Applications", genericTypeName = "ManicTime/Generic/GroupList" }
        })).Status);
        await server.SendAsync(2, HttpMethod.Post, "api/timelines", new
        {
            timelineKey = "apps-2", name = "Apps", clientEnvironment = environment,
            timelineType = new { typeName = "ManicTime/Applications", genericTypeName = "ManicTime/Generic/Group" }
        });
        var update = (object body) => server.SendAsync(2, HttpMethod.Post, "api/timelines/apps-2/activityUpdates", body);

        // Groups and activities carry the client's own string ids; textData is XML stored as
        // given.
        await update(new
        {
            updateState = new { updateKey = "k2", updateData = "d2" },
            groups = new[] { new { groupId = "g1", displayName = "Word", textData = "<ApplicationGroupTextData><ProcessName>winword</ProcessName></ApplicationGroupTextData>" } },
            activities = new[]
            {
                new { activityId = "a1", displayName = "Report", groupId = "g1", startTime = "2026-12-09T09:00:00+01:00", endTime = "2026-12-09T09:30:00+01:00",
                    textData = "<ApplicationActivityTextData><Notes>draft</Notes></ApplicationActivityTextData>" },
                new { activityId = "a2", displayName = "Memo", groupId = "g1", startTime = "2026-12-09T10:00:00+01:00", endTime = "2026-12-09T10:30:00+01:00", textData = (string)null }
            }
        });
        // An activity naming an unknown group g9 is refused with 422.
        Assert.Equal(422, (await update(new { activities = new[] { new { activityId = "a3", groupId = "g9", startTime = "2026-12-09T11:00:00+01:00", endTime = "2026-12-09T11:10:00+01:00" } } })).Status);
        // Updates a1 by its id and deletes a2; this update sends no updateState.
        var updated = await update(new { activities = new[] { new { activityId = "a1", displayName = "Report v2", groupId = "g1", startTime = "2026-12-09T09:00:00+01:00", endTime = "2026-12-09T09:40:00+01:00" } }, deletedActivityIds = new[] { "a2" } });
        // The update state from the first update is still returned.
        Assert.Equal("k2", (string)updated.Body["updateState"]["updateKey"]);

        // a republish with a type the server has no schema for is refused and keeps the timeline
        Assert.Equal(422, (await server.SendAsync(2, HttpMethod.Post, "api/timelines", new
        {
            timelineKey = "apps-2", name = "Apps", clientEnvironment = environment,
            timelineType = new { typeName = "ManicTime/Applications", genericTypeName = "ManicTime/Generic/GroupList" }
        })).Status);

        // Only a1 remains, with its new name.
        var read = (await server.SendAsync(2, HttpMethod.Get, "api/timelines/apps-2/activities")).Body;
        var activity = read["activities"].Single();
        Assert.Equal(("a1", "Report v2", "g1"), ((string)activity["activityId"], (string)activity["displayName"], (string)activity["groupId"]));
        // The update sent no textData, and a1 still has the notes from its first post.
        Assert.Equal("<ApplicationActivityTextData><Notes>draft</Notes></ApplicationActivityTextData>", (string)activity["textData"]);
        Assert.Equal("<ApplicationGroupTextData><ProcessName>winword</ProcessName></ApplicationGroupTextData>", (string)read["groups"].Single()["textData"]);
        // A timeline can be looked up by key and here has id 1.
        Assert.Equal(1, (int)(await server.SendAsync(2, HttpMethod.Get, "api/timelines?timelineKey=apps-2")).Body["timelines"].Single()["timelineId"]);
    }

    [Fact]
    public async Task TheTagCombinationListIsPostedOnlyForAServiceSourceAndServedWithItsETag()
    {
        using var server = await ClientApi.StartSignedInAsync();
        // Contains a double space and a case-only duplicate, which the server normalizes.
        var post = () => server.SendAsync(3, HttpMethod.Post, "api/tagCombinationList", new { tagCombinations = new[] { "ProjectA,  Design", "Support", "support" } });

        // Refused with 400 until the tag source type is set to service.
        Assert.Equal(400, (await post()).Status);
        await server.PostJsonAsync("ui-api/tags/edit", new { sourceType = "service" });
        Assert.Equal(204, (await post()).Status);

        var request = new HttpRequestMessage(HttpMethod.Get, "api/tagCombinationList");
        request.Headers.Accept.ParseAdd("application/vnd.manictime.v3+json");
        var response = await server.Client.SendAsync(request);
        // Spaces are collapsed and "support" is dropped as a duplicate of "Support".
        Assert.Equal(new[] { "ProjectA, Design", "Support" }, JObject.Parse(await response.Content.ReadAsStringAsync())["tagCombinations"].Select(t => (string)t));
        var again = new HttpRequestMessage(HttpMethod.Get, "api/tagCombinationList");
        again.Headers.Accept.ParseAdd("application/vnd.manictime.v3+json");
        // Sending back the ETag with If-None-Match gets 304 while the list is unchanged.
        again.Headers.IfNoneMatch.Add(response.Headers.ETag!);
        Assert.Equal(System.Net.HttpStatusCode.NotModified, (await server.Client.SendAsync(again)).StatusCode);
        Assert.True((bool)(await server.GetJsonAsync<JObject>("ui-api/tags"))["areTagsDefined"]);
    }

    [Fact]
    public async Task TheTagEditorRenamesAndDeletesTheServerTagTimelinesTags()
    {
        using var server = await ClientApi.StartSignedInAsync();
        var tagTimeline = (string)(await server.SendAsync(3, HttpMethod.Post, "api/timelines", new { name = "Tags", schema = new { name = "ManicTime/Tags" } })).Body["timelineKey"];
        // Entity ids: ProjectA 1, Design 2, list 3 = [1,2], activity 4 (2.5 h), Meeting 5, list 6
        // = [5], activity 7 (1 h).
        await server.SendAsync(3, HttpMethod.Post, $"api/timelines/{tagTimeline}/changes", Changes(null,
            new { entityType = "group", values = new { name = "ProjectA" } }, new { entityType = "group", values = new { name = "Design" } },
            new { entityType = "groupList", values = new { groupIds = new[] { 1, 2 } } }, Activity(3, "2026-12-09T09:00:00+01:00", "2026-12-09T11:30:00+01:00"),
            new { entityType = "group", values = new { name = "Meeting" } }, new { entityType = "groupList", values = new { groupIds = new[] { 5 } } },
            Activity(6, "2026-12-09T13:00:00+01:00", "2026-12-09T14:00:00+01:00")));
        // Each combination is shown as its tag text with its total hours.
        async Task<string[]> CombinationsAsync() => (await server.GetJsonAsync<JObject>("ui-api/analytics/tagEditor?userId=1"))["tagCombinations"]
            .Select(c => $"{c["tag"]["tagCombination"]} {c["totalTime"]}h").ToArray();

        Assert.Equal(new[] { "ProjectA, Design 2.5h", "Meeting 1h" }, await CombinationsAsync());
        await server.PostJsonAsync("ui-api/analytics/tagEditor/renameTag?groupId=2&newName=Build&userId=1", new { });
        // Renaming list 6 to "ProjectA, Build" makes it match list 3, so the two combinations show
        // as one with 2.5 + 1 = 3.5 hours.
        await server.PostJsonAsync("ui-api/analytics/tagEditor/renameTagCombination?groupListId=6&newName=ProjectA, Build&userId=1", new { });
        Assert.Equal(new[] { "ProjectA, Build 3.5h" }, await CombinationsAsync());
        // Deleting ProjectA (group 1) leaves Build alone on the combined time.
        await server.PostJsonAsync("ui-api/analytics/tagEditor/deleteTag?groupId=1&userId=1", new { });
        Assert.Equal(new[] { "Build 3.5h" }, await CombinationsAsync());
        // Deleting list 3 removes the only combination left.
        await server.PostJsonAsync("ui-api/analytics/tagEditor/deleteTagCombination?groupListId=3&userId=1", new { });
        Assert.Empty(await CombinationsAsync());
    }

    [Fact]
    public async Task MyTimelinesMergeADevicesTagsIntoTheServerTagTimeline()
    {
        using var server = await ClientApi.StartSignedInAsync();
        // The keyless Tags timeline is the server tag timeline; device-tags is an ordinary device
        // timeline.
        var serverTags = (string)(await server.SendAsync(3, HttpMethod.Post, "api/timelines", new { name = "Tags", schema = new { name = "ManicTime/Tags" } })).Body["timelineKey"];
        await server.SendAsync(3, HttpMethod.Post, "api/timelines", new { timelineKey = "device-tags", name = "Tags", schema = new { name = "ManicTime/Tags" } });
        await server.SendAsync(3, HttpMethod.Post, "api/timelines/device-tags/changes", Changes(null, new { entityType = "group", values = new { name = "Support" } },
            new { entityType = "groupList", values = new { groupIds = new[] { 1 } } }, Activity(2, "2026-12-09T15:00:00+01:00", "2026-12-09T16:00:00+01:00")));

        var mine = await server.GetJsonAsync<JArray>("ui-api/myTimelines");
        Assert.True((bool)mine.Single(t => (string)t["timelineKey"] == "device-tags")["canMerge"]);
        // The server tag timeline cannot be deleted, and merging it into itself is refused with
        // 400.
        Assert.False((bool)mine.Single(t => (string)t["timelineKey"] == serverTags)["canDelete"]);
        Assert.Equal(400, (int)(await server.PostJsonAsync($"ui-api/myTimelines/merge?timelineKey={serverTags}", new { })).StatusCode);
        Assert.Equal(204, (int)(await server.PostJsonAsync("ui-api/myTimelines/merge?timelineKey=device-tags", new { })).StatusCode);

        // After the merge the device timeline is gone and its Support tag is found in the server
        // tag timeline.
        Assert.Equal(new[] { serverTags }, (await server.GetJsonAsync<JArray>("ui-api/myTimelines")).Select(t => (string)t["timelineKey"]));
        Assert.Equal("Support", (string)(await server.GetJsonAsync<JObject>("ui-api/analytics/tagEditor?userId=1"))["tagCombinations"].Single()["tag"]["tagCombination"]);
    }

    [Fact]
    public async Task TimelineErrorMessagesNameTheTimelinesOwnerDeviceAndSchema()
    {
        using var server = await ClientApi.StartSignedInAsync();
        await server.SendAsync(3, HttpMethod.Post, "api/timelines", new { timelineKey = "apps-3", name = "Apps", schema = new { name = "ManicTime/Applications" } });
        var errorHelper = (await server.CreateServicesAsync()).GetRequiredService<ErrorHelper>();

        var message = await errorHelper.CreateTimelineErrorMessageAsync(new InvalidOperationException("boom"), "apps-3", CancellationToken.None);
        // The message names the timeline key, owner, device and schema, then the exception.
        Assert.StartsWith("Error on timeline apps-3, Admin, TESTPC, ManicTime/Applications. System.InvalidOperationException: boom", message);
        // An unknown key gives a message with only the key.
        Assert.StartsWith("Error on timeline gone. ", await errorHelper.CreateTimelineErrorMessageAsync(new Exception(), "gone", CancellationToken.None));
    }
}
