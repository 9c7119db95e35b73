/*
 * Tests of the web UI's timelines view, today view, active-days report and timesheet helpers. The
 * data comes from two users' clients, published through a multi-user test server. A shared
 * start-up publishes computer-usage timelines for both users and an applications timeline for the
 * administrator. Each test then adds tags, screenshots or deletions and reads the result back. The
 * view gives times as milliseconds of the device's local clock, and the Ms and Times helpers
 * convert local times to and from those milliseconds, so the assertions can be written as clock
 * times. The last test works on the timesheet and email-report types directly, with no server.
 */
using System.Net;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Dashboard;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.TimeSheet;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Timesheets.EmailReports;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.DataExport;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;
using Oblatix.ManicTime.Shared.TimeSheet;
using Oblatix.ManicTime.Shared.Users;
using SkiaSharp;

namespace ManicTimeServer.Tests;

/// <summary>
/// The timelines view and today of ui-api/analytics over what two users' desktop clients publish (the Test-User header
/// names them): Ann, an administrator, uses Chrome 9:00-10:00, Word 10:00-11:00 and Chrome 11:00-12:00 on Monday
/// 2026-12-07 and her computer 9:00-12:00 that day and 10:00-15:00 on Tuesday; Bob uses his computer on Monday 9:00-17:00.
/// </summary>
public class TimelinesViewTests
{
    /// <summary>
    /// Each user is written as the username, a semicolon and the display name. Later tests find Ann
    /// by the username "ann" and by the display name.
    /// </summary>
    private const string Ann = "ann;Ann Admin";
    private const string Bob = "bob;Bob Builder";
    /// <summary>
    /// One whole local day, from midnight to the next midnight, given as query parameters.
    /// </summary>
    private const string Monday = "fromTime=2026-12-07T00:00:00&toTime=2026-12-08T00:00:00";

    /// <summary>
    /// A group whose key is its name in lower case.
    /// </summary>
    private static object Group(string name) => new { entityType = "group", values = new { name, key = name.ToLowerInvariant() } };

    /// <summary>
    /// Builds an activity change from optional extra values. The timeInterval is written last, so
    /// it replaces any interval in those values, and +01:00 is added to both times.
    /// </summary>
    private static object Activity(string start, string end, object values = null)
    {
        var all = JObject.FromObject(values ?? new { });
        all["timeInterval"] = JObject.FromObject(new { start = start + "+01:00", end = end + "+01:00" });
        return new { entityType = "activity", values = all };
    }

    /// <summary>A local time as the timelines view keeps it: milliseconds of the device's clock since 1970.</summary>
    private static long Ms(string localTime) => (long)(DateTime.Parse(localTime) - DateTime.UnixEpoch).TotalMilliseconds;

    private static async Task<TestUsersServer> StartAsync()
    {
        // Bob comes first and takes the one seat
        var office = await TestUsersServer.StartAsync(new { screenshots = new { enabled = true }, feature = new { autoTags = true } }, Ann, Bob, Ann);

        await office.PublishAsync(Ann, "pc-ann", "usage-ann", "ManicTime/ComputerUsage", new[]
        {
            Activity("2026-12-07T09:00:00", "2026-12-07T12:00:00", new { isActive = true }), Activity("2026-12-08T10:00:00", "2026-12-08T15:00:00", new { isActive = true })
        });
        // Groups 1 and 2 take entity ids 1 and 2, and the activities refer to those ids through
        // groupId.
        await office.PublishAsync(Ann, "pc-ann", "apps-ann", "ManicTime/Applications", new[]
        {
            Group("Chrome"), Group("Word"), Activity("2026-12-07T09:00:00", "2026-12-07T10:00:00", new { groupId = 1 }),
            Activity("2026-12-07T10:00:00", "2026-12-07T11:00:00", new { groupId = 2 }), Activity("2026-12-07T11:00:00", "2026-12-07T12:00:00", new { groupId = 1 })
        });
        await office.PublishAsync(Bob, "pc-bob", "usage-bob", "ManicTime/ComputerUsage", new[] { Activity("2026-12-07T09:00:00", "2026-12-07T17:00:00", new { isActive = true }) });
        return office;
    }

    /// <summary>
    /// Turns each activity's start and end milliseconds back into HH:mm on the epoch, which undoes
    /// Ms, and joins them with spaces.
    /// </summary>
    private static string Times(JToken activities) =>
        string.Join(" ", activities.Select(a => DateTime.UnixEpoch.AddMilliseconds((double)a["startTime"]).ToString("HH:mm") + "-" +
                                                DateTime.UnixEpoch.AddMilliseconds((double)a["endTime"]).ToString("HH:mm")));

    [Fact]
    public async Task TheViewListsUsersDevicesAndTimelinesAndATimelinesActivitiesOfAWindowAndTheirUpdates()
    {
        using var office = await StartAsync();

        var users = (await office.GetAsync("ui-api/analytics/timelines?date=2026-12-07"))["users"];
        Assert.Equal(new[] { "Ann Admin", "Bob Builder" }, users.Select(u => (string)u["displayName"]).Order());
        var device = users.Single(u => (string)u["displayName"] == "Ann Admin")["environments"].Single();
        // The device name comes back upper-cased from the environment id.
        Assert.Equal(("pc-ann", "PC-ANN"), ((string)device["environmentId"], (string)device["deviceName"]));
        // The timelines are listed in the order they were published.
        Assert.Equal(new[] { "usage-ann", "apps-ann" }, device["timelines"].Select(t => (string)t["timelineKey"]));

        var details = await office.GetAsync("ui-api/analytics/timelines/activities?timelineKey=apps-ann&fromTime=2026-12-07T10:30:00&toTime=2026-12-07T23:59:59");
        // The window starts at 10:30, so the 10:00–11:00 activity is cut to 10:30–11:00.
        Assert.Equal("10:30-11:00 11:00-12:00", Times(details["activities"]));
        Assert.Equal(new[] { "Word", "Chrome" }, details["activities"].Select(a => (string)details["groups"].Single(g => (string)g["groupId"] == (string)a["groupId"])["displayName"]));

        // Appends an activity to the applications timeline, starting from the change id the view
        // reported.
        await office.CallAsync(HttpMethod.Post, "api/timelines/apps-ann/changes",
            new { lastChangeId = (string)details["lastChangeId"], changes = new[] { Activity("2026-12-07T13:00:00", "2026-12-07T14:00:00", new { groupId = 2 }) } }, Ann, "pc-ann");
        // Asked from that change id, the updates contain only the new activity and the group it
        // uses, plus a new change id.
        var updates = await office.GetAsync($"ui-api/analytics/timelines/activityUpdates?timelineKey=apps-ann&fromTime=2026-12-07T00:00:00&toTime=2026-12-08T00:00:00&lastChange={details["lastChangeId"]}");
        Assert.Equal("13:00-14:00", Times(updates["createdOrUpdatedActivities"]));
        Assert.Equal("Word", (string)updates["createdOrUpdatedGroups"].Single()["displayName"]);
        Assert.NotEqual((string)details["lastChangeId"], (string)updates["lastChangeId"]);
    }

    [Fact]
    public async Task AnAutoTagTimelineTagsTheTimeItsRulesFindButNotTheTimeTaggedAlready()
    {
        using var office = await StartAsync();
        // A manual Meeting tag from 09:30 to 09:45 that the auto tags must leave alone.
        await office.PublishAsync(Ann, "pc-ann", null, "ManicTime/Tags",
            new[] { Group("Meeting"), new { entityType = "groupList", values = new { groupIds = new[] { 1 } } }, Activity("2026-12-07T09:30:00", "2026-12-07T09:45:00", new { groupListId = 2 }) });
        // Applies tag Web, marked billable by the $billable entry, to the applications time that
        // matches the query.
        var rules = new { rules = new[] { new { timeline = new { schemaName = "ManicTime/Applications" }, query = "chrome", tags = "Web, $billable" } } };
        // PublishAsync returns the key the server picked, because no key was passed. The rules are
        // sent as a JSON string in a timeline value.
        var (autoTags, _) = await office.PublishAsync(Ann, "pc-ann", null, "ManicTime/AutoTags", Array.Empty<object>(),
            new[] { new { name = "AutoTagsSettings", value = JsonConvert.SerializeObject(rules), valueHash = "1" } });

        var details = await office.GetAsync($"ui-api/analytics/timelines/activities?timelineKey={autoTags}&{Monday}");

        // The matched time is 09:00–10:00 and 11:00–12:00. The 09:30–09:45 stretch already has a
        // tag, so it is cut out.
        Assert.Equal("09:00-09:30 09:45-10:00 11:00-12:00", Times(details["activities"]));
        var group = details["groups"].Single();
        Assert.Equal(("Web", true), ((string)group["displayName"], (bool)group["isBillable"]));
        Assert.All(details["activities"], a => Assert.Equal((string)group["groupId"], (string)a["groupId"]));
    }

    [Fact]
    public async Task ADevicesScreenshotsAreListedThumbnailedAndDeletedOneByOneOrInARange()
    {
        using var office = await StartAsync();
        using var bitmap = new SKBitmap(640, 480);
        // Encodes a blank 640 by 480 bitmap as PNG, to upload as screenshot content.
        var image = bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray();
        foreach (var name in new[] { "2026-12-07_09-15-00_+01-00_0_1_1_0.png", "2026-12-07_10-30-00_+01-00_0_1_2_1.png" })
            await office.CallAsync(HttpMethod.Post, "api/screenshots/pc-ann", new MultipartFormDataContent { { new ByteArrayContent(image), "file", name } }, Ann, "pc-ann");
        Task<JToken> ListAsync() => office.GetAsync($"ui-api/analytics/timelines/screenshots?environmentId=pc-ann&{Monday}");

        var device = (await office.GetAsync("ui-api/analytics/timelines/environment?environmentId=pc-ann"))["users"].Single()["environments"].Single();
        Assert.True((bool)device["hasScreenshots"]);
        var screenshots = (await ListAsync())["screenshots"];
        // The screenshots are listed in time order, 09:15 and then 10:30, and only the second is
        // flagged as an application change.
        Assert.Equal(new[] { false, true }, screenshots.Select(s => (bool)s["applicationChanged"]));
        Assert.Equal(640, (int)screenshots[0]["size"]["width"]);

        var url = (string)screenshots[0]["url"];
        var thumbnail = (await office.GetAsync($"ui-api/analytics/timelines/generateThumbnail?environmentId=pc-ann&urls={Uri.EscapeDataString(url)}"))["screenshots"].Single();
        Assert.EndsWith(".thumbnail.png", (string)thumbnail["thumbnailUrl"]);

        await office.CallAsync(HttpMethod.Post, "ui-api/analytics/timelines/deleteScreenshot", new { environmentId = "pc-ann", image = url });
        // Deleting the first screenshot by its URL leaves only the 10:30 one.
        Assert.Equal("2026-12-07T10:30:00", (string)(await ListAsync())["screenshots"].Single()["time"]);
        // The range is picked on the applications timeline, in local milliseconds, and removes the
        // 10:30 screenshot of that device.
        await office.CallAsync(HttpMethod.Post, "ui-api/analytics/timelines/deleteScreenshotsInRange",
            new { timelineKeys = new[] { "apps-ann" }, selections = new[] { new { start = Ms("2026-12-07T10:00:00"), end = Ms("2026-12-07T11:00:00") } } });
        Assert.Empty((await ListAsync())["screenshots"]);
    }

    [Fact]
    public async Task DeletingRangesOfATimelineDeletesCutsAndSplitsItsActivities()
    {
        using var office = await StartAsync();

        // From activities 09–10, 10–11 and 11–12, the ranges 09:30–09:45 and 09:50–11:10 split the
        // first activity, delete the second and trim the third.
        var changed = await office.CallAsync(HttpMethod.Post, "ui-api/analytics/timelines/deleteActivitiesInRange", new
        {
            timelineKeys = new[] { "apps-ann" },
            selections = new[] { new { start = Ms("2026-12-07T09:30:00"), end = Ms("2026-12-07T09:45:00") }, new { start = Ms("2026-12-07T09:50:00"), end = Ms("2026-12-07T11:10:00") } }
        });

        var details = await office.GetAsync($"ui-api/analytics/timelines/activities?timelineKey=apps-ann&{Monday}");
        Assert.Equal("09:00-09:30 09:45-09:50 11:10-12:00", Times(details["activities"]));
        // Each changed timeline reports its new change id, which matches what the view now shows.
        Assert.Equal((string)details["lastChangeId"], (string)changed.Single()["lastChange"]);
    }

    [Fact]
    public async Task TimelinesViewRequestsAreRefusedAsTheCodeSays()
    {
        using var office = await StartAsync();
        async Task<HttpStatusCode> StatusAsync(string user, HttpMethod method, string path, object body = null) => (await office.SendAsync(user, method, path, body)).StatusCode;

        Assert.Equal(HttpStatusCode.NotFound, await StatusAsync(Ann, HttpMethod.Get, $"ui-api/analytics/timelines/activities?timelineKey=gone&{Monday}"));
        // Bob cannot read or delete activities on Ann's timeline.
        Assert.Equal(HttpStatusCode.Forbidden, await StatusAsync(Bob, HttpMethod.Get, $"ui-api/analytics/timelines/activities?timelineKey=apps-ann&{Monday}"));
        Assert.Equal(HttpStatusCode.Forbidden, await StatusAsync(Bob, HttpMethod.Post, "ui-api/analytics/timelines/deleteActivitiesInRange",
            new { timelineKeys = new[] { "apps-ann" }, selections = new[] { new { start = Ms("2026-12-07T09:00:00"), end = Ms("2026-12-07T10:00:00") } } }));
        // Ann is also left out of the users Bob sees.
        Assert.Empty((await office.GetAsync("ui-api/analytics/timelines?date=2026-12-07", Bob))["users"].Where(u => (string)u["displayName"] == "Ann Admin"));
        // A bare file name is not a URL the thumbnail call accepts, so it returns 400.
        Assert.Equal(HttpStatusCode.BadRequest, await StatusAsync(Ann, HttpMethod.Get, "ui-api/analytics/timelines/generateThumbnail?environmentId=pc-ann&urls=screenshot.png"));

        // With screenshots switched off, deleting a screenshot returns 400 with this exact text.
        await office.CallAsync(HttpMethod.Post, "ui-api/screenshotsSettings?screenshotsEnabled=false");
        var response = await office.SendAsync(Ann, HttpMethod.Post, "ui-api/analytics/timelines/deleteScreenshot", new { environmentId = "pc-ann", image = "2026-12-07_09-15-00_+01-00_0_1_1_0.png" });
        Assert.Equal((HttpStatusCode.BadRequest, "Screenshots disabled."), (response.StatusCode, await response.Content.ReadAsStringAsync()));
    }

    [Fact]
    public async Task TodayShowsEachUsersPresenceTimesStopwatchAndTimeAgainstTheExpected()
    {
        using var office = await StartAsync();
        // Starts a stopwatch with the Support tag on Ann's device at 14:00 on Tuesday.
        await office.CallAsync(HttpMethod.Post, "api/clientState", new { startTime = "2026-12-08T14:00:00+01:00", tags = new[] { "Support" } }, Ann, "pc-ann");

        var today = await office.GetAsync("ui-api/analytics/today?date=2026-12-08");

        var ann = today.Single(u => (string)u["userDisplayName"] == "Ann Admin");
        // On Tuesday Ann's computer ran from 10:00 to 15:00. The times are in seconds, 36000 and
        // 54000, and a 10:00 start is flagged as not OK.
        Assert.Equal(("Present at work", 10 * 3600, 15 * 3600, false), ((string)ann["status"], (int)ann["startTime"], (int)ann["endTime"], (bool)ann["isStartTimeOk"]));
        // Monday 3 h and Tuesday 5 h against 2 x 8 h
        Assert.Equal((3 + 5 - 16) * 3600, (int)ann["deltaWeek"]);
        Assert.Equal("Support", (string)ann["stopwatch"].Single()["tags"].Single());
        var bob = today.Single(u => (string)u["userDisplayName"] == "Bob Builder");
        // Bob has no activity on Tuesday, so he shows as absent.
        Assert.Equal(("Absent", true), ((string)bob["status"], (bool)bob["isUserAbsent"]));
    }

    [Fact]
    public async Task ActiveDaysTellEachUsersWorkedWorkDaysAndWorkFreeDays()
    {
        using var office = await StartAsync();
        var services = await office.Server.CreateServicesAsync();
        var ann = (await services.GetRequiredService<IUserDatabase>().GetAllUsersAsync(CancellationToken.None)).Single(u => u.Username == "ann");
        // The report runs inside Ann's user context, so it sees her data as she would.
        using var scope = services.GetRequiredService<IUserContextScopeFactory>().Create(await services.GetRequiredService<UserContextFactory>().CreateAsync(ann, CancellationToken.None));

        // Four days from Sunday to Wednesday, grouped by user, with no other filters.
        var result = await services.GetRequiredService<ActiveDaysReport>().GetAsync(new Date(2026, 12, 6), new Date(2026, 12, 9), null, null, GroupByUnit.User, null, null, CancellationToken.None);

        var annDays = result.Groups.Single(g => g.GroupId == ann.UserId.ToString());
        // Ann worked on Monday and Tuesday. The second entry is Tuesday, which started at 10:00.
        Assert.Equal(new[] { new Date(2026, 12, 7), new Date(2026, 12, 8) }, annDays.WorkedWorkDays.Select(d => d.Day));
        Assert.Equal(TimeSpan.FromHours(10), annDays.WorkedWorkDays[1].ActiveAverageStartTime);
        Assert.Equal(new DateTime(2026, 12, 7, 9, 0, 0), annDays.FirstActivityDate);
        // The range has three work days, Monday to Wednesday. Sunday does not count.
        Assert.Equal(3, annDays.AllWorkDays.Length);
        // The other group is Bob, who worked only on Monday.
        Assert.Equal(new[] { new Date(2026, 12, 7) }, result.Groups.Single(g => g != annDays).WorkedWorkDays.Select(d => d.Day));
    }

    [Fact]
    public void TheTimesheetHelpersMakeATablesTotalsAndTheEmailReportsOfTheWebUisModel()
    {
        // Weeks start on Monday. A range from a Wednesday to the Tuesday two weeks later touches
        // three weeks, and each column is dated by its Monday.
        var totals = new TotalsColumnGenerator(DayOfWeek.Monday, TotalType.Week, new DateOnly(2026, 12, 2), new DateOnly(2026, 12, 15));
        Assert.Equal(new[] { new DateOnly(2026, 11, 30), new DateOnly(2026, 12, 7), new DateOnly(2026, 12, 14) }, totals.Columns);
        // The Sunday in the middle falls in the week of the second column, which has index 1.
        Assert.Equal(1, totals.GetColumnIndex(new DateOnly(2026, 12, 13)));
        // Only the two days that are inside the generator's range count.
        Assert.Equal(2, totals.DatesInRange(new DateOnly(2026, 12, 14), new DateOnly(2026, 12, 20)).Length);

        var translation = new Translation("en", new Dictionary<string, string> { ["total"] = "Total", ["notes"] = "Notes", ["timesheet.columns.user"] = "User" });
        var user = ColumnOptions.GetColumns(translation, new[] { ColumnType.User }).Single();
        var row = new TagNode(new Dictionary<string, object> { ["User"] = "Ann" }, new long[] { 3600, 0, 1800 }, new[] { "Review" });
        var table = TimeSheetToText.GetText(new[] { row }, new[] { new GeneratedColumn { Name = user.Name, ColumnType = user.ColumnType } },
            totals.GetTotalsHeaderNames(translation), true, true, translation);
        Assert.Equal(new object[] { "User", new DateOnly(2026, 11, 30), new DateOnly(2026, 12, 7), new DateOnly(2026, 12, 14), "Total", "Notes" },
            table[0].Select(h => ((TimesheetHeader)h).Value));
        // The row's seconds become hours, so 3600, 0 and 1800 give 1.0, 0.0 and 0.5, and the total
        // is 1.5.
        Assert.Equal(new object[] { "Ann", 1.0, 0.0, 0.5, 1.5 }, table[1][..5]);

        var model = new TimesheetEmailReportModel(null, "Weekly", 3, new[] { "5;pc-ann" }, "User,Tag", (int)TotalType.Week, true, true, false, 900,
            (int)RoundingOption.Up, null, false, "ann@example.com, bob@example.com", "Week", (int)ScheduleFrequency.Weekly, null, null, new[] { 1 }, "08:30", "ExcelXml");
        // The set already holds the name Weekly, so the new settings are renamed Weekly (1).
        var settings = model.CreateSettings(new HashSet<string> { "Weekly" }, null);
        Assert.Equal(("Weekly (1)", "week", "up", "weekly"), (settings.Name, settings.Timesheet.TotalBy, settings.Timesheet.Rounding.Type, settings.Schedule.Frequency));
        // The round trip keeps the model apart from these changes: a new id and name, spaces
        // removed from the recipients, and the first data source written back as a bare semicolon
        // entry.
        Assert.Equal(model with { Id = settings.Id, Name = "Weekly (1)", UserIds = new[] { ";", "5;pc-ann" }, Recipients = "ann@example.com,bob@example.com" }, settings.CreateModel(), new ModelComparer());
        var email = settings.CreateEmail(translation);
        Assert.Equal(new[] { ColumnType.User, ColumnType.Tag }, email.Timesheet.GroupBy.Select(c => c.ColumnType));
        Assert.Equal((ExportType.ExcelXml, TotalType.Week), (email.Email.AttachmentType, email.Timesheet.TotalBy));
        // The first data source comes from the id 3. The entry 5;pc-ann becomes a source with a
        // number and an environment.
        Assert.Equal(new[] { new TimesheetDataSource(3, null, null), new TimesheetDataSource(null, 5, "pc-ann") }, email.Timesheet.DataSources);
    }

    /// <summary>Records holding arrays are equal when the arrays hold the same.</summary>
    private sealed class ModelComparer : IEqualityComparer<TimesheetEmailReportModel>
    {
        /// <summary>
        /// Serializing both records to JSON compares arrays by their contents, where record
        /// equality would compare array references.
        /// </summary>
        public bool Equals(TimesheetEmailReportModel x, TimesheetEmailReportModel y) => JsonConvert.SerializeObject(x) == JsonConvert.SerializeObject(y);

        /// <summary>
        /// Every record gets the same hash, so only Equals decides.
        /// </summary>
        public int GetHashCode(TimesheetEmailReportModel obj) => 0;
    }
}
