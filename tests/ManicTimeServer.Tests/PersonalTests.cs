/*
 * Tests a signed-in user's own web API pages end to end against a server from
 * ClientApi.StartSignedInAsync: notifications, general settings and time zones, work-free days,
 * the calendar with leaves and pinned users, add-tag suggestions and the personal dashboard. Each
 * test seeds data through services from CreateServicesAsync, through settings passed at start or
 * through the v3 timeline API, then parses the ui-api JSON responses and checks the values the
 * server computed.
 */
using System.Collections.ObjectModel;
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.Users;

namespace ManicTimeServer.Tests;

/// <summary>A signed-in user's own pages: notifications, general settings, calendar, work-free days.</summary>
public class PersonalTests
{
    [Fact]
    public async Task AUserReadsTheirOwnAndTheSystemNotificationsTranslatedAndMarksThemRead()
    {
        using var server = await ClientApi.StartSignedInAsync();
        var services = await server.CreateServicesAsync();
        // The signed-in administrator is the only user, so Single yields its id.
        var userId = (await services.GetRequiredService<IUserDatabase>().GetAllUsersAsync(CancellationToken.None)).Single().UserId;
        var notifications = services.GetRequiredService<NotificationService>();
        // These placeholder values are substituted into the translated text; a placeholder with no
        // value, such as [message] in the approved-leave text, stays as written.
        var dates = new ReadOnlyDictionary<string, string>(new Dictionary<string, string> { ["[from]"] = "3/3/2025", ["[to]"] = "3/7/2025" });
        await notifications.CreateAsync(CreateNotification.User(userId, "leave/1", "Info", null, "notifications.approvedLeave", dates), CancellationToken.None);
        await notifications.CreateAsync(CreateNotification.System("CyveTor/NewUpdateAvailable/9.0", "Info", null, "notifications.newVersionAvailable",
            new ReadOnlyDictionary<string, string>(new Dictionary<string, string> { ["[version]"] = "9.0" })), CancellationToken.None);
        // userId + 1 is another user's id; that user's notification must be neither listed nor
        // marked read for the signed-in user.
        var othersId = (await notifications.CreateAsync(CreateNotification.User(userId + 1, "leave/2", "Info", null, "notifications.leaveDeleted", dates), CancellationToken.None)).Id;

        var listed = JArray.Parse(await server.Client.GetStringAsync("ui-api/notifications"));
        Assert.Equal(new[] { "A new version of the server, 9.0, is available.", "Your leave from 3/3/2025 to 3/7/2025 was approved.[message]" },
            listed.Select(n => (string)n["content"]));

        // The other user's id is sent along with the listed ones; the server must leave that
        // notification new, as checked below.
        var ids = listed.Select(n => (int)n["id"]).Append(othersId).ToArray();
        (await server.PostJsonAsync("ui-api/notifications/markAsRead", new { notificationIds = ids })).EnsureSuccessStatusCode();

        Assert.All(JArray.Parse(await server.Client.GetStringAsync("ui-api/notifications")), n => Assert.False((bool)n["isNew"]));
        Assert.True((await notifications.GetAllForUserAsync(userId + 1, CancellationToken.None)).Single(n => n.Id == othersId).IsNew);
    }

    [Fact]
    public async Task TheWebUiReadsItsGeneralSettingsByETagAndSavesTheTheme()
    {
        // Enables the Beta feature flag, which the settings list under features.
        using var server = await ClientApi.StartSignedInAsync("{ \"FeatureManagement\": { \"Beta\": true } }");
        // Publishing a timeline makes the user's own tracker count as connected.
        await ClientApi.PublishTimelineAsync(server);

        var first = await server.Client.GetAsync("ui-api/generalSettings");
        var settings = JObject.Parse(await first.Content.ReadAsStringAsync());
        Assert.Equal(new[] { "Beta" }, settings["features"].Select(f => (string)f));
        Assert.True((bool)settings["isOwnTrackerConnected"]);
        Assert.Equal(JTokenType.Null, settings["darkTheme"].Type);
        // Repeating the request with the returned ETag gets 304 while nothing has changed.
        var unchanged = new HttpRequestMessage(HttpMethod.Get, "ui-api/generalSettings") { Headers = { IfNoneMatch = { first.Headers.ETag } } };
        Assert.Equal(HttpStatusCode.NotModified, (await server.Client.SendAsync(unchanged)).StatusCode);

        (await server.Client.PostAsync("ui-api/generalSettings/saveTheme?darkTheme=true", null)).EnsureSuccessStatusCode();
        // After the theme is saved the old ETag no longer matches, so a full body comes back with
        // darkTheme true and a new ETag.
        var changed = await server.Client.SendAsync(new HttpRequestMessage(HttpMethod.Get, "ui-api/generalSettings") { Headers = { IfNoneMatch = { first.Headers.ETag } } });
        Assert.True((bool)JObject.Parse(await changed.Content.ReadAsStringAsync())["darkTheme"]);
        Assert.NotEqual(first.Headers.ETag, changed.Headers.ETag);
    }

    [Fact]
    public async Task TheTimeZoneListOffersTheSystemDefaultAndThePlacesZones()
    {
        using var server = await ClientApi.StartSignedInAsync();

        var zones = JArray.Parse(await server.Client.GetStringAsync("ui-api/generalSettings/timeZones"));

        // The first entry, with a null id, stands for the system default.
        Assert.Equal(JTokenType.Null, zones[0]["id"].Type);
        Assert.Contains(zones, z => (string)z["id"] == "Europe/Ljubljana");
        // Only place-based zone ids are listed; UTC and fixed-offset Etc zones are left out.
        Assert.DoesNotContain(zones, z => (string)z["id"] is "UTC" or "Etc/GMT+5");
    }

    [Fact]
    public async Task AnAdministratorFetchesACountrysPublicHolidaysAndSavesThemAsWorkFreeDays()
    {
        using var stub = new PublicHolidaysStub();
        // Public holidays are fetched from the stub named in workFreeDays.serviceUrl.
        using var server = await ClientApi.StartSignedInAsync(new { workFreeDays = new { serviceUrl = stub.Url } });

        var page = JObject.Parse(await server.Client.GetStringAsync("ui-api/workFreeDays"));
        // While nothing is saved, the selected country is Other.
        Assert.Equal("Other", (string)page["selectedCountry"]["countryCode"]);
        Assert.Equal(new[] { "Germany", "Slovenia", "United Kingdom", "United States" }, page["allCountries"].Select(c => (string)c["name"]));

        var holidays = JArray.Parse(await server.Client.GetStringAsync("ui-api/workFreeDays/forYears?country=GB&fromYear=2025&toYear=2026"));
        // There are 16 British holidays over 2025 and 2026, Good Friday 2026 among them.
        Assert.Equal(16, holidays.Count);
        Assert.Contains(holidays, h => (string)h["date"] == "2026-04-03" && (string)h["name"] == "Good Friday");

        // The fetched holidays plus one manual day are saved, 17 in all, with 2025 marked as a
        // year of manual entries.
        var days = holidays.Select(h => new { date = (string)h["date"], name = (string)h["name"] }).Append(new { date = "2025-12-31", name = "Office closed" });
        // The save call answers with the JSON literal true.
        Assert.True(bool.Parse(await (await server.PostJsonAsync("ui-api/workFreeDays/saveWorkFreeDays", new { days, manualEntryYears = new[] { 2025 }, selectedCountryCode = "GB" })).Content.ReadAsStringAsync()));

        page = JObject.Parse(await server.Client.GetStringAsync("ui-api/workFreeDays"));
        Assert.Equal("GB", (string)page["selectedCountry"]["countryCode"]);
        Assert.Equal(new[] { 2025 }, page["manualEntryYears"].Select(y => (int)y));
        Assert.Equal(17, page["workFreeDays"].Count());
        Assert.Equal("Office closed", (string)page["workFreeDays"].Single(d => (string)d["date"] == "2025-12-31")["name"]);

        // Saving no days under Other clears the stored work-free days.
        await server.PostJsonAsync("ui-api/workFreeDays/saveWorkFreeDays", new { days = Array.Empty<object>(), manualEntryYears = Array.Empty<int>(), selectedCountryCode = "Other" });
        Assert.Empty(JArray.Parse(await server.Client.GetStringAsync("ui-api/workFreeDays/savedWorkFreeDays")));
        Assert.Equal("Other", (string)JObject.Parse(await server.Client.GetStringAsync("ui-api/workFreeDays"))["selectedCountry"]["countryCode"]);
    }

    [Fact]
    public async Task TheCalendarShowsLeavesInWorkDaysAndEveryDayOfTheRange()
    {
        // 5 March 2025, a Wednesday, is configured as a work-free day.
        using var server = await ClientApi.StartSignedInAsync(new { workFreeDays = new { days = new[] { new { date = "2025-03-05", name = "Office closed" } } } });
        var other = (int)JObject.Parse(await server.Client.GetStringAsync("ui-api/leaveType/all"))["types"].Single(t => (string)t["name"] == "Other")["id"];
        (await server.Client.PostAsync($"ui-api/leave/edit?from=2025-03-03&to=2025-03-09&typeId={other}", null)).EnsureSuccessStatusCode();

        var calendar = JObject.Parse(await server.Client.GetStringAsync("ui-api/calendar?from=2025-03-01&to=2025-03-31"));

        var leave = calendar["leaves"].Single();
        // The leave runs from Monday 3 to Sunday 9 March: 7 days less Saturday, Sunday and the
        // work-free Wednesday leaves 4 working days.
        Assert.Equal(4, (int)leave["noOfWorkingDays"]);
        Assert.Equal("Other", (string)leave["leaveType"]["name"]);
        Assert.Equal("admin@example.com", (string)calendar["users"].Single()["username"]);
        var dates = calendar["dates"].ToDictionary(d => ((DateTime)d["date"]).ToString("yyyy-MM-dd"));
        // The dates list holds 395 entries even though March has 31 days, so it reaches beyond the
        // requested range; each entry carries its work-free and weekend data.
        Assert.Equal(395, dates.Count);
        Assert.Equal("Office closed", (string)dates["2025-03-05"]["workFreeDay"]["name"]);
        Assert.True((bool)dates["2025-03-09"]["isWeekend"]);
        Assert.False((bool)dates["2025-03-10"]["isWeekend"]);
    }

    [Fact]
    public async Task PinnedArchivedUsersShowInTheCalendarInPinOrder()
    {
        using var server = await ClientApi.StartSignedInAsync();
        var userService = (await server.CreateServicesAsync()).GetRequiredService<IUserService>();
        var ids = new List<int>();
        // Bea and Cid are created still locked by their secrets, and the calendar leaves them out
        // until they are pinned.
        foreach (var name in new[] { "Bea", "Cid" })
            ids.Add((await userService.CreateUserAsync(userService.CreateUserSource($"{name}@example.com", name, lockSecret: name), CancellationToken.None)).UserId);
        async Task<string[]> UsersAsync() => JObject.Parse(await server.Client.GetStringAsync("ui-api/calendar?from=2025-03-01&to=2025-03-31"))["users"].Select(u => (string)u["displayName"]).ToArray();

        Assert.Equal(new[] { "Admin" }, await UsersAsync());
        foreach (var id in ids)
            (await server.Client.PostAsync($"ui-api/calendar/addOrRemovePinnedItem?itemId={id}", null)).EnsureSuccessStatusCode();
        // Pinned users follow the signed-in user, in pin order.
        Assert.Equal(new[] { "Admin", "Bea", "Cid" }, await UsersAsync());
        (await server.Client.PostAsync($"ui-api/calendar/reorderPinnedItems?itemIds={ids[1]},{ids[0]}", null)).EnsureSuccessStatusCode();
        // Reordering by the id list puts Cid before Bea.
        Assert.Equal(new[] { "Admin", "Cid", "Bea" }, await UsersAsync());
        (await server.Client.PostAsync($"ui-api/calendar/addOrRemovePinnedItem?itemId={ids[1]}", null)).EnsureSuccessStatusCode();
        // Posting addOrRemovePinnedItem for an id that is already pinned unpins it.
        Assert.Equal(new[] { "Admin", "Bea" }, await UsersAsync());
    }

    [Fact]
    public async Task TheAddTagDialogOffersTheApprovedTagsUsedLatelyThroughTheUiRequestEndpoint()
    {
        using var server = await ClientApi.StartSignedInAsync();
        // Creates the tag timeline and takes its key from the response.
        var tags = (string)(await server.SendAsync(3, HttpMethod.Post, "api/timelines", new { name = "Tags", schema = new { name = "ManicTime/Tags" } })).Body["timelineKey"];
        // Each activity runs 9:00-10:00 at +01:00 on the given day.
        object Activity(int groupListId, string day, string notes = null) =>
            new { entityType = "activity", values = new { groupListId, notes, timeInterval = new { start = day + "T09:00:00+01:00", end = day + "T10:00:00+01:00" } } };
        // Ids follow the order of the changes: Acme is 1, its list 2, the two Acme activities 3
        // and 4, Internal 5 and its list 6, so the Internal activity uses 6.
        await server.SendAsync(3, HttpMethod.Post, $"api/timelines/{tags}/changes", new
        {
            lastChangeId = (string)null,
            changes = new[]
            {
                new { entityType = "group", values = new { name = "Acme" } }, new { entityType = "groupList", values = new { groupIds = new[] { 1 } } },
                Activity(2, "2026-12-07", "home page"), Activity(2, "2026-12-08", "home page"),
                new { entityType = "group", values = new { name = "Internal" } }, new { entityType = "groupList", values = new { groupIds = new[] { 5 } } }, Activity(6, "2026-12-09")
            }
        });
        async Task<JToken[]> OfferedAsync() => JObject.Parse(await (await server.PostJsonAsync("ui-api/uiRequest/GetTagsRequest", new { })).Content.ReadAsStringAsync())["tags"].ToArray();

        // Internal, used most recently, comes before Acme.
        Assert.Equal(new[] { "Internal", "Acme" }, (await OfferedAsync()).Select(t => (string)t["tagCombination"]));
        (await server.PostJsonAsync("ui-api/tags/edit", new { sourceType = "manual", manualTags = new[] { "acme" } })).EnsureSuccessStatusCode();
        // Once the manual approved tags are just acme, only Acme is offered, matched regardless of
        // case, with its note and the count of its two uses.
        var acme = Assert.Single(await OfferedAsync());
        Assert.Equal(("home page", 2), ((string)acme["notes"], (int)acme["useCount"]));
        // An unknown request type gives 404, a request with no session gives 401 and a malformed
        // body gives 400.
        Assert.Equal(HttpStatusCode.NotFound, (await server.PostJsonAsync("ui-api/uiRequest/GetPersonalTagsRequest", new { })).StatusCode);
        using var anonymous = new HttpClient { BaseAddress = server.Client.BaseAddress };
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.PostAsync("ui-api/uiRequest/GetTagsRequest", new StringContent("{}", System.Text.Encoding.UTF8, "application/json"))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await server.Client.PostAsync("ui-api/uiRequest/GetTagsRequest", new StringContent("not json", System.Text.Encoding.UTF8, "application/json"))).StatusCode);
    }

    [Fact]
    public async Task ThePersonalDashboardSumsTheWeekAndRatesEachDayOfWork()
    {
        using var server = await ClientApi.StartSignedInAsync();
        await server.SendAsync(3, HttpMethod.Post, "api/timelines", new { timelineKey = "usage", name = "Computer usage", schema = new { name = "ManicTime/ComputerUsage" } });
        object Active(string day, string from, string to) => new { entityType = "activity", values = new { isActive = true, timeInterval = new { start = $"{day}T{from}:00+01:00", end = $"{day}T{to}:00+01:00" } } };
        // Monday 7 December 8:00-17:00 (9 hours), Tuesday 9:00-14:00 (5 hours) and Thursday
        // 9:15-11:00 (1:45), all at +01:00.
        await server.SendAsync(3, HttpMethod.Post, "api/timelines/usage/changes", new { lastChangeId = (string)null, changes = new[] { Active("2026-12-07", "08:00", "17:00"), Active("2026-12-08", "09:00", "14:00"), Active("2026-12-10", "09:15", "11:00") } });

        var dashboard = JObject.Parse(await (await server.PostJsonAsync("ui-api/uiRequest/GetPersonalDashboardRequest", new { date = "2026-12-10" })).Content.ReadAsStringAsync());

        // The week starts on Monday 7 December; 9 + 5 + 1.75 hours is 56700 seconds of work, and
        // -58500 is 56700 less 115200 seconds, that is, 32 expected hours.
        Assert.Equal(("2026-12-07", 56700, -58500), ((string)dashboard["headerData"]["from"], (int)dashboard["headerData"]["workTime"], (int)dashboard["headerData"]["overtime"]));
        // 9:15 is the start of the requested Thursday's first activity, counted in seconds since
        // midnight.
        Assert.Equal(9 * 3600 + 15 * 60, (int)dashboard["progressData"]["startTime"]);
        var history = dashboard["workHistoryData"]["days"].ToDictionary(d => (string)d["date"], d => (string)d["workHistoryType"]);
        // Each day is rated: the previous week's Friday, the 9-hour Monday, the 5-hour Tuesday,
        // the Wednesday with no data, and the Friday after the requested date.
        Assert.Equal(("notInsideFirstActiveTime", "expectedWorktimeAchieved", "expectedWorktimeNotAchieved", "unknown", "noStatus"),
            (history["2026-12-04"], history["2026-12-07"], history["2026-12-08"], history["2026-12-09"], history["2026-12-11"]));
    }
}
