/*
 * Drives the server's outgoing mail end to end and checks the messages that arrive. Each test
 * starts a server with ManicTime sign-in plus its own settings, signs the administrator in and
 * lets an invited employee set a password. It then triggers a mail: a leave request or denial, a
 * test mail, a password reset, an activity report or a timesheet. The mail is read back from an
 * SMTP sink or from the web mailing stub's folder, and its recipients, subject, HTML and
 * attachment are asserted. Report and timesheet tests first publish timelines through the client
 * API; scheduled tests run the sender twice and expect only one mail.
 */
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace ManicTimeServer.Tests;

/// <summary>Mail over SMTP to <see cref="SmtpSink"/>, which the email.* settings name.</summary>
public class MailingTests
{
    /// <summary>
    /// Username and password-reset address of the administrator; leave requests name this user as
    /// approver, so request mails are addressed here.
    /// </summary>
    private const string Admin = "admin@example.com";

    /// <summary>
    /// A server of the ManicTime sign-in with the settings, its administrator signed in on <see cref="ServerRunner.Client"/>
    /// and the employee ed@example.com (archived over the one seat) on the client returned.
    /// </summary>
    private static async Task<(ServerRunner Server, HttpClient Employee)> StartWithEmployeeAsync(object settings)
    {
        // The fixed ManicTime sign-in settings are merged with the caller's settings, so each test
        // only states mail, leave or display options.
        var server = ServerRunner.Start(new DynamicSettings(new { web = new { authentication = new { type = "ManicTime" } } }).Merge(new DynamicSettings(settings)));
        var services = await server.CreateServicesAsync();
        // The administrator has to exist before the login below; the same password is used there.
        await services.GetRequiredService<SecurityServiceFactory>().Create("ManicTime").AddAdministratorAsync(Admin, "First1pass", CancellationToken.None);
        var userService = services.GetRequiredService<IUserService>();
        // The lock secret set here is the one the employee redeems with setPassword below, so the
        // two strings must match.
        await userService.CreateUserAsync(userService.CreateUserSource("ed@example.com", "Ed Employee", lockSecret: "invitation"), CancellationToken.None);
        (await AccountTests.LoginAsync(server, Admin, "First1pass")).EnsureSuccessStatusCode();
        // A separate HttpClient, so the employee's sign-in stays apart from the administrator's
        // session on server.Client.
        var employee = new HttpClient { BaseAddress = server.Client.BaseAddress };
        (await employee.PostAsync("ui-api/account/setPassword?secret=invitation", System.Net.Http.Json.JsonContent.Create(new { password = "Second2pass", confirmPassword = "Second2pass" }))).EnsureSuccessStatusCode();
        // The caller owns the server and disposes it, which every test does with a using
        // declaration.
        return (server, employee);
    }

    /// <summary>The employee asks the administrator for leave in March 2025; the leave.</summary>
    private static async Task<JToken> RequestLeaveAsync(ServerRunner server, HttpClient employee)
    {
        // The approver id is looked up by username; Single throws unless exactly one user is the
        // administrator.
        var adminId = (await (await server.CreateServicesAsync()).GetRequiredService<IUserDatabase>().GetAllUsersAsync(CancellationToken.None)).Single(u => u.Username == Admin).UserId;
        // The leave type is chosen by its name "Other" from the list the server returns, not by a
        // fixed id.
        var typeId = (int)JObject.Parse(await employee.GetStringAsync("ui-api/leaveType/all"))["types"].Single(t => (string)t["name"] == "Other")["id"];
        (await employee.PostAsync($"ui-api/leave/edit?from=2025-03-03&to=2025-03-07&typeId={typeId}&approverId={adminId}", null)).EnsureSuccessStatusCode();
        // A fresh employee has just this one leave in 2025, so Single returns it; callers read its
        // id, timestamp and approved state.
        return JArray.Parse(await employee.GetStringAsync("ui-api/leave/currentUserAll?year=2025")).Single();
    }

    /// <summary>
    /// The administrator's last week: the computer in use Monday 9:00-17:00 and Tuesday 9:00-12:00; on Monday Word
    /// 9:00-11:00 (Report.docx) and Chrome 11:00-12:00 (Inbox), Word in the server folder Productive, tagged ProjectA
    /// 9:00-12:00. That Monday.
    /// </summary>
    private static async Task<DateOnly> PublishLastWeekAsync(ServerRunner server)
    {
        // Starts from the same weekday a week ago, then steps back to that week's Monday.
        var monday = DateOnly.FromDateTime(DateTime.Now).AddDays(-7);
        // Maps Sunday..Saturday to 6,0,1..5 days after Monday: a Sunday (0) gives (0+6)%7 = 6 and
        // moves back six days, while a Monday (1) gives 0 and stays.
        monday = monday.AddDays(-(((int)monday.DayOfWeek + 6) % 7));
        // Hours are written as UTC (+00:00) on the given day after that Monday; {from:00} pads 9
        // to 09.
        object Interval(int day, int from, int to) => new { start = $"{monday.AddDays(day):yyyy-MM-dd}T{from:00}:00:00+00:00", end = $"{monday.AddDays(day):yyyy-MM-dd}T{to:00}:00:00+00:00" };
        Task PublishAsync(string key, string schema, params object[] changes) => PublishTimelineAsync(server, key, schema, changes);
        // Monday 8 hours plus Tuesday 3 hours make the 11:00 total, 2 workdays and 09:00 average
        // start that the weekly report test expects.
        await PublishAsync("usage", "ManicTime/ComputerUsage", new { entityType = "activity", values = new { isActive = true, timeInterval = Interval(0, 9, 17) } },
            new { entityType = "activity", values = new { isActive = true, timeInterval = Interval(1, 9, 12) } });
        // Entities get ids in posting order, so Word is group 1 and Chrome group 2; Word holds 2
        // of the 3 application hours, which is the 66.7% the report shows.
        await PublishAsync("apps", "ManicTime/Applications", new { entityType = "group", values = new { name = "Word" } }, new { entityType = "group", values = new { name = "Chrome" } },
            new { entityType = "activity", values = new { name = "Report.docx", groupId = 1, timeInterval = Interval(0, 9, 11) } },
            new { entityType = "activity", values = new { name = "Inbox", groupId = 2, timeInterval = Interval(0, 11, 12) } });
        // ProjectA is entity 1 and its group list entity 2, which the activity names; its
        // 9:00-12:00 span is the report's 3:00.
        await PublishAsync("tags", "ManicTime/Tags", new { entityType = "group", values = new { name = "ProjectA" } }, new { entityType = "groupList", values = new { groupIds = new[] { 1 } } },
            new { entityType = "activity", values = new { groupListId = 2, timeInterval = Interval(0, 9, 12) } });
        (await server.Client.PostAsync("ui-api/analytics/serverFolders/setServerFolder?folderName=Productive&type=1&displayKey=Word&name=Word", null)).EnsureSuccessStatusCode();
        // Tests build the expected subject range from this Monday and the Sunday six days later.
        return monday;
    }

    /// <summary>Publishes the administrator's timeline of the device PC-1 with the changes.</summary>
    private static async Task PublishTimelineAsync(ServerRunner server, string key, string schema, params object[] changes)
    {
        // Each request carries the v3 media type for body and Accept plus environment headers, so
        // the timeline belongs to device PC-1 of the signed-in administrator.
        async Task PostAsync(string path, object body)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = new StringContent(JObject.FromObject(body).ToString(), System.Text.Encoding.UTF8, "application/vnd.manictime.v3+json") };
            request.Headers.Add("Accept", "application/vnd.manictime.v3+json");
            request.Headers.Add("ManicTime-Env-EnvironmentId", "pc-1");
            request.Headers.Add("ManicTime-Env-DeviceName", "PC-1");
            (await server.Client.SendAsync(request)).EnsureSuccessStatusCode();
        }
        // The timeline is created first and then given its changes; a null lastChangeId is
        // accepted only for a timeline's first batch, so each key can be published once per
        // server.
        await PostAsync("api/timelines", new { timelineKey = key, name = key, schema = new { name = schema } });
        await PostAsync($"api/timelines/{key}/changes", new { lastChangeId = (string)null, changes });
    }

    /// <summary>The administrator's tag timeline: on each day from one time to another (UTC), a tag combination with notes.</summary>
    private static Task PublishTagsAsync(ServerRunner server, params (DateTime From, DateTime To, string Tags, string Notes)[] activities)
    {
        // Distinct tag names in first-seen order; groups are posted first, so each tag's entity id
        // is its index plus one.
        var tags = activities.SelectMany(a => a.Tags.Split(", ")).Distinct().ToList();
        // Distinct tag strings, each becoming one group list posted right after the groups.
        var combinations = activities.Select(a => a.Tags).Distinct().ToList();
        // With activities tagged "Acme, Website", "Acme, Website" and "Beta", the groups are Acme
        // 1, Website 2 and Beta 3, the lists are 4 = [1,2] and 5 = [3], and the activities name
        // lists 3+0+1 = 4 and 3+1+1 = 5. Tags must be separated by exactly ", ", and times lose
        // their seconds and are sent as UTC.
        return PublishTimelineAsync(server, "tags", "ManicTime/Tags", tags.Select(t => (object)new { entityType = "group", values = new { name = t } })
            .Concat(combinations.Select(c => new { entityType = "groupList", values = new { groupIds = c.Split(", ").Select(t => tags.IndexOf(t) + 1) } }))
            .Concat(activities.Select(a => new { entityType = "activity", values = new
            {
                groupListId = tags.Count + combinations.IndexOf(a.Tags) + 1, notes = a.Notes,
                timeInterval = new { start = $"{a.From:yyyy-MM-ddTHH:mm}:00+00:00", end = $"{a.To:yyyy-MM-ddTHH:mm}:00+00:00" }
            } })).ToArray());
    }

    /// <summary>A timesheet e-mail of the web UI: the administrator's tagged time by user and tag, with the notes, to boss@example.com.</summary>
    private static object TimesheetEmail(string name = "Weekly timesheet", string dateRange = "week", int totalBy = 0, bool onlyBillable = false, int roundType = 0,
        int roundAccuracy = 900, string showColumns = "User,Tag", string attachmentType = "excelXml", string recipients = "boss@example.com", string id = null) => new
    {
        id, name, teamId = (int?)null, userIds = Array.Empty<string>(), showColumns, totalBy, includeNotes = attachmentType == "excelXml", enableRounding = true,
        neverRoundToZero = true, roundAccuracyInSeconds = roundAccuracy, roundType, filter = "", onlyBillable, recipients, dateRange, mailingFrequency = 0,
        month = (int?)null, day = (int?)null, daysOfWeek = Array.Empty<int>(), at = "00:00", attachmentType
    };

    /// <summary>The rows of the mail's timesheet attachment (CSV or the workbook's first sheet).</summary>
    private static string[][] AttachedTimesheet(MimeKit.MimeMessage mail)
    {
        // The mail must carry exactly one attachment; Single throws otherwise.
        var attachment = (MimeKit.MimePart)mail.Attachments.Single();
        var content = new MemoryStream();
        // DecodeTo undoes the transfer encoding; the stream is rewound before it is read.
        attachment.Content.DecodeTo(content);
        content.Position = 0;
        // The file name's extension picks the format: CSV lines are split on CRLF after trailing
        // line breaks are trimmed, and cells on plain commas.
        if (attachment.FileName.EndsWith(".csv"))
            return new StreamReader(content).ReadToEnd().TrimEnd().Split("\r\n").Select(l => l.Split(',')).ToArray();
        using var workbook = new ClosedXML.Excel.XLWorkbook(content);
        // Every used row is read across columns 1 to the sheet's last used column, so empty cells
        // come back as "" and all rows have the same width, as the expected tables assume.
        return workbook.Worksheet(1).RowsUsed().Select(r => Enumerable.Range(1, workbook.Worksheet(1).LastColumnUsed().ColumnNumber()).Select(c => r.Cell(c).GetFormattedString()).ToArray()).ToArray();
    }

    /// <summary>
    /// A leave request mails the approver and a denial mails the employee, both in the configured
    /// language de.
    /// </summary>
    [Fact]
    public async Task LeaveStepsMailTheApproverAndTheEmployee()
    {
        using var sink = new SmtpSink();
        var (server, employee) = await StartWithEmployeeAsync(new { leave = new { approvalRequired = true }, email = new { hostName = "127.0.0.1", port = sink.Port, fromAddress = "leave@example.com" }, display = new { language = "de" } });
        using var _ = server;

        var leave = await RequestLeaveAsync(server, employee);
        // The request mail is taken before the denial, so the two mails are told apart by their
        // order.
        var request = await sink.NextAsync();
        (await server.Client.PostAsync($"ui-api/leaveRequests/setApproved?id={leave["id"]}&isApproved=false&approverNotes=Busy%20week&timestamp={leave["timestamp"]}", null)).EnsureSuccessStatusCode();
        // The denial posted just before passes the leave's id and timestamp taken from the
        // request's result.
        var denial = await sink.NextAsync();

        Assert.Equal((Admin, "leave@example.com", "New leave request from Ed Employee"), (request.To.Mailboxes.Single().Address, request.From.Mailboxes.Single().Address, request.Subject));
        Assert.Contains("Ed Employee", request.HtmlBody);
        // The link in the request mail leads the approver to the leave requests page.
        Assert.Contains("/private/personal/leave-requests\"", request.HtmlBody);
        Assert.Contains("<td>03.03.2025</td>", request.HtmlBody); // the dates in the mail's language
        // The employee's mail carries the approver's note.
        Assert.Equal(("ed@example.com", "Leave request denied"), (denial.To.Mailboxes.Single().Address, denial.Subject));
        Assert.Contains("Busy week", denial.HtmlBody);
    }

    [Fact]
    public async Task AMailThatCannotGoAnswersTheReasonOrIsLoggedAndTheStepStands()
    {
        // The sink is disposed right after its port is read, so the server is pointed at a port
        // that no longer takes connections.
        int closedPort;
        using (var closed = new SmtpSink())
            closedPort = closed.Port;
        var (server, employee) = await StartWithEmployeeAsync(new { leave = new { approvalRequired = true }, email = new { hostName = "127.0.0.1", port = closedPort } });
        using var _ = server;

        // Two newline-free recipients are not needed here; one is enough to make the send fail.
        var testMail = await server.Client.PostAsync("ui-api/emailSettings/sendTestMail?recipients=ann%40example.com", null);

        Assert.Equal(System.Net.HttpStatusCode.BadRequest, testMail.StatusCode);
        // The test mail reports the SMTP failure to the caller as 400 with the reason in message.
        Assert.Contains("Connection refused", (string)JObject.Parse(await testMail.Content.ReadAsStringAsync())["message"]);
        // The leave request still succeeds and stays pending although its mail could not go.
        Assert.Equal("pending", (string)(await RequestLeaveAsync(server, employee))["approved"]);
        // For the leave step the failure only shows up in the server log.
        await VendorServicesTests.WaitForLogLineAsync(server, "Connection refused");
    }

    [Fact]
    public async Task WithAMailingUrlMailGoesToTheWebMailingService()
    {
        using var stub = new VendorServicesStub();
        // With a mailing URL the server posts mail to the stub instead of using SMTP; no email
        // settings are given.
        var (server, employee) = await StartWithEmployeeAsync(new { leave = new { approvalRequired = true }, mailing = new { url = stub.Url + "/Mail/send" } });
        using var _ = server;

        await RequestLeaveAsync(server, employee);
        // Polls the stub's folder every 100 ms and stops at the first file or after about ten
        // seconds.
        for (var i = 0; i < 100 && Directory.GetFiles(stub.ReportsDir).Length == 0; i++)
            await Task.Delay(100);
        // Assert.Single fails if no file or more than one appeared.
        var mail = JObject.Parse(await File.ReadAllTextAsync(Assert.Single(Directory.GetFiles(stub.ReportsDir))));

        Assert.Equal(new[] { Admin }, mail["to"].ToObject<string[]>());
        Assert.Equal("New leave request from Ed Employee", (string)mail["subject"]);
        Assert.Contains("Ed Employee", (string)mail["htmlContent"]);
    }

    /// <summary>
    /// The test mail goes to each recipient of a newline-separated list (%0A) and shows the logo as
    /// an inline image.
    /// </summary>
    [Fact]
    public async Task TheTestMailShowsTheLogo()
    {
        using var sink = new SmtpSink();
        var (server, _) = await StartWithEmployeeAsync(new { email = new { hostName = "127.0.0.1", port = sink.Port } });
        using var _ = server;

        (await server.Client.PostAsync("ui-api/emailSettings/sendTestMail?recipients=ann%40example.com%0Abob%40example.com", null)).EnsureSuccessStatusCode();
        var mails = new[] { await sink.NextAsync(), await sink.NextAsync() };

        // The two mails may arrive in either order, so addresses are sorted before comparing.
        Assert.Equal(new[] { "ann@example.com", "bob@example.com" }, mails.Select(m => m.To.Mailboxes.Single().Address).Order());
        Assert.Equal("ManicTime Server test mail", mails[0].Subject);
        Assert.Contains("src=\"cid:logo\"", mails[0].HtmlBody);
        // The logo is a PNG body part whose content id "logo" matches the cid:logo reference in
        // the HTML.
        Assert.Equal("image/png", mails[0].BodyParts.Single(p => p.ContentId == "logo").ContentType.MimeType);
    }

    [Fact]
    public async Task AForgottenPasswordMailLinksToSettingANewOne()
    {
        using var sink = new SmtpSink();
        var (server, employee) = await StartWithEmployeeAsync(new { email = new { hostName = "127.0.0.1", port = sink.Port } });
        using var _ = server;

        (await employee.PostAsync("ui-api/account/forgotPassword", System.Net.Http.Json.JsonContent.Create(new { email = "ed@example.com" }))).EnsureSuccessStatusCode();
        var mail = await sink.NextAsync();
        // The reset secret is the text between "secret=" and the closing quote of the link in the
        // mail.
        var secret = System.Text.RegularExpressions.Regex.Match(mail.HtmlBody, "/public/set-password\\?secret=([^\"]+)\"").Groups[1].Value;
        var setPassword = await employee.PostAsync($"ui-api/account/setPassword?secret={secret}", System.Net.Http.Json.JsonContent.Create(new { password = "Third3pass", confirmPassword = "Third3pass" }));

        Assert.Equal(("ed@example.com", "ManicTime Server - Password reset"), (mail.To.Mailboxes.Single().Address, mail.Subject));
        // Redeeming the mailed secret sets the new password, and the login below proves it took
        // effect.
        Assert.Equal(System.Net.HttpStatusCode.NoContent, setPassword.StatusCode);
        Assert.Equal(System.Net.HttpStatusCode.NoContent, (await AccountTests.LoginAsync(server, "ed@example.com", "Third3pass")).StatusCode);
    }

    [Fact]
    public async Task AReportSentNowShowsLastWeeksWork()
    {
        using var sink = new SmtpSink();
        var (server, _) = await StartWithEmployeeAsync(new { email = new { hostName = "127.0.0.1", port = sink.Port } });
        using var _ = server;
        var monday = await PublishLastWeekAsync(server);

        // sendNow with only weekly selected sends one weekly report for the administrator's data;
        // [range] in the subject becomes the week's dates.
        var report = new { recipients = "boss@example.com", teamId = 0, subjectTemplate = "Weekly report [range]", isWeeklySelected = true, isMonthlySelected = false, isAnnualSelected = false };
        (await server.PostJsonAsync("ui-api/emailSettings/sendNow", report)).EnsureSuccessStatusCode();
        var mail = await sink.NextAsync();
        // Entities are decoded first so the regexes match plain text.
        var html = System.Net.WebUtility.HtmlDecode(mail.HtmlBody);
        // Row reads a summary value: the title cell (with a trailing space) followed by a cell
        // whose link text is the value.
        string Row(string title) => System.Text.RegularExpressions.Regex.Match(html, $"<td>{title} </td>\\s*<td[^>]*><a[^>]*>([^<]*)</a>").Groups[1].Value;
        // Item reads a list entry: the name cell followed by a plain value cell.
        string Item(string name) => System.Text.RegularExpressions.Regex.Match(html, $"<td>{name}</td>\\s*<td[^>]*>([^<]*)</td>").Groups[1].Value;

        Assert.Equal($"Weekly report {monday:M/d/yyyy} - {monday.AddDays(6):M/d/yyyy}", mail.Subject);
        Assert.Equal(("11:00", "2d", "09:00"), (Row("Total work hours"), Row("Total workdays"), Row("Average start time")));
        // Word and its Report.docx are 2 of 3 application hours (66.7%) and Chrome's Inbox is 1 of
        // 3 (33.3%).
        Assert.Equal(("66.7%", "66.7%", "33.3%"), (Item("Word"), Item("Report.docx"), Item("Inbox")));
        // ProjectA is the 3 tagged hours; the Productive folder holds only Word, so it gets Word's
        // 66.7%.
        Assert.Equal(("3:00", "66.7%"), (Item("ProjectA"), Item("Productive")));
    }

    [Fact]
    public async Task AScheduledReportGoesOncePerPeriod()
    {
        using var sink = new SmtpSink();
        // Report r1 is weekly at midnight, and its state entry has no last-sent time, so it is due
        // at the first run.
        var reports = new[] { new { id = "r1", isWeeklySelected = true, recipients = new[] { "boss@example.com" }, subject = "Weekly report [range]", timeOfDay = "00:00:00" } };
        var (server, _) = await StartWithEmployeeAsync(new { email = new { hostName = "127.0.0.1", port = sink.Port }, emailReporting = new { reports }, emailReportingState = new { reports = new[] { new { id = "r1" } } } });
        using var _ = server;
        var monday = await PublishLastWeekAsync(server);
        // The runner executes the mailer in a scope of the server's own services.
        var runner = server.Services.GetRequiredService<Oblatix.ManicTime.Server.Web.ScopedTasks.IScopedTaskRunner>();

        await runner.ExecuteAsync<Oblatix.ManicTime.Server.Mailing.Mailer>(m => m.SendMailsAsync(CancellationToken.None));
        var mail = await sink.NextAsync();
        // The second run must find the report already sent for this period.
        await runner.ExecuteAsync<Oblatix.ManicTime.Server.Mailing.Mailer>(m => m.SendMailsAsync(CancellationToken.None));

        Assert.Equal($"Weekly report {monday:M/d/yyyy} - {monday.AddDays(6):M/d/yyyy}", mail.Subject);
        // The first run stores today's date as the weekly last-sent time in the reporting state.
        Assert.Equal(DateTime.Now.Date, server.AppSettings.GetSnapshot().GetEmailReportingStateReports().Single().WeeklyLastSent?.Date);
        // No second mail reached the sink.
        Assert.False(sink.HasMail);
    }

    [Fact]
    public async Task ATimesheetSentNowCarriesLastWeeksTableAsAWorkbook()
    {
        using var sink = new SmtpSink();
        var (server, _) = await StartWithEmployeeAsync(new { email = new { hostName = "127.0.0.1", port = sink.Port } });
        using var _ = server;
        // Monday of last week in one step: on a Wednesday (3), -7 - (3+6)%7 = -9 days.
        var monday = DateTime.Today.AddDays(-7 - ((int)DateTime.Today.DayOfWeek + 6) % 7);
        // Acme, Website covers 9:00-11:20 on Monday and 9:00-10:00 on Tuesday (hours 33-34), in
        // all 3:20; Beta covers Tuesday 13:00-14:10 (hours 37-38:10), 1:10.
        await PublishTagsAsync(server, (monday.AddHours(9), monday.AddHours(11).AddMinutes(20), "Acme, Website", "home page"),
            (monday.AddHours(33), monday.AddHours(34), "Acme, Website", "menu"), (monday.AddHours(37), monday.AddHours(38).AddMinutes(10), "Beta", null));

        (await server.PostJsonAsync("ui-api/analytics/timesheet/sendEmail", TimesheetEmail())).EnsureSuccessStatusCode();
        var mail = await sink.NextAsync();

        // The subject shows the default name with last week's range, and the default excelXml type
        // gives a workbook attachment.
        Assert.Equal(($"Weekly timesheet ({monday:M/d/yyyy} - {monday.AddDays(6):M/d/yyyy}) - ManicTime", "Timesheet report.xlsx"), (mail.Subject, mail.Attachments.Single().ContentDisposition.FileName));
        // Rounding to 900 seconds turns 3:20 into 3.25 and 1:10 into 1.25 hours, 4.5 in all; notes
        // of one row are joined by line breaks and Beta, with no notes, gets "".
        Assert.Equal(new[]
        {
            new[] { "User", "Tag 1", "Tag 2", "Total", "Notes" }, new[] { "Admin", "Acme", "Website", "3.25", "home page\nmenu" }, new[] { "Admin", "Beta", "", "1.25", "" },
            new[] { "Total", "", "", "4.5", "" }
        }, AttachedTimesheet(mail));
    }

    /// <summary>
    /// Only $billable time counts, split by day, rounded down to whole hours but never down to
    /// zero.
    /// </summary>
    [Fact]
    public async Task ATimesheetKeepsBillableTimeByDayCutAtMidnightAndRoundedDownButNotToNone()
    {
        using var sink = new SmtpSink();
        var (server, _) = await StartWithEmployeeAsync(new { email = new { hostName = "127.0.0.1", port = sink.Port } });
        using var _ = server;
        var monday = DateTime.Today.AddDays(-7 - ((int)DateTime.Today.DayOfWeek + 6) % 7);
        // Billable Acme has 2:20 on Monday and 23:50-00:10 from Tuesday into Wednesday; Beta on
        // Tuesday carries no $billable tag and is left out.
        await PublishTagsAsync(server, (monday.AddHours(9), monday.AddHours(11).AddMinutes(20), "Acme, $billable", null), (monday.AddHours(33), monday.AddHours(34), "Beta", null),
            (monday.AddHours(47).AddMinutes(50), monday.AddHours(48).AddMinutes(10), "Acme, $billable", null));

        (await server.PostJsonAsync("ui-api/analytics/timesheet/sendEmail", TimesheetEmail(totalBy: 1, onlyBillable: true, roundType: 2, roundAccuracy: 3600, showColumns: "Tag", attachmentType: "csv"))).EnsureSuccessStatusCode();

        // Monday's 2:20 rounds down to 2, while each 10 minutes on either side of midnight becomes
        // 1 instead of 0, for a total of 4. The $billable tag itself is not a column.
        Assert.Equal(new[]
        {
            new[] { "Tag 1" }.Concat(Enumerable.Range(0, 7).Select(d => $"{monday.AddDays(d):yyyy-MM-dd}")).Append("Total"),
            new[] { "Acme", "2", "1", "1", "0", "0", "0", "0", "4" }, new[] { "Total", "2", "1", "1", "0", "0", "0", "0", "4" }
        }, AttachedTimesheet(await sink.NextAsync()));
    }

    [Fact]
    public async Task TimesheetEmailReportsAreCreatedUnderNewNamesEditedAndListed()
    {
        // No mail settings are needed, since reports are only stored and listed here.
        var (server, _) = await StartWithEmployeeAsync(new { });
        using var _ = server;

        var first = JObject.Parse(await (await server.PostJsonAsync("ui-api/analytics/timesheet/emailReports", TimesheetEmail())).Content.ReadAsStringAsync());
        // Saving the same name again makes the server store it as "Weekly timesheet (1)".
        var second = JObject.Parse(await (await server.PostJsonAsync("ui-api/analytics/timesheet/emailReports", TimesheetEmail())).Content.ReadAsStringAsync());
        (await server.PostJsonAsync("ui-api/analytics/timesheet/emailReports", TimesheetEmail(id: (string)first["id"], recipients: "ann@example.com, bob@example.com"))).EnsureSuccessStatusCode();
        // The first report was edited through its id; its recipients come back without the space
        // after the comma.
        var reports = JArray.Parse(await server.Client.GetStringAsync("ui-api/analytics/timesheet/emailReports"));

        Assert.Equal(new[] { ((string)first["id"], "Weekly timesheet", "ann@example.com,bob@example.com"), ((string)second["id"], "Weekly timesheet (1)", "boss@example.com") },
            reports.Select(r => ((string)r["id"], (string)r["name"], (string)r["recipients"])));
    }

    [Fact]
    public async Task AScheduledTimesheetGoesOncePerTimeDue()
    {
        using var sink = new SmtpSink();
        // The UTC time zone makes the report's day match the UTC dates the tags are written in.
        var (server, _) = await StartWithEmployeeAsync(new { email = new { hostName = "127.0.0.1", port = sink.Port }, general = new { timeZoneId = "UTC" } });
        using var _ = server;
        // The tagged hour is on tomorrow's date, so the run time passed below must come after that
        // day.
        var tomorrow = DateTime.UtcNow.Date.AddDays(1);
        await PublishTagsAsync(server, (tomorrow.AddHours(9), tomorrow.AddHours(10), "Acme", null));
        (await server.PostJsonAsync("ui-api/analytics/timesheet/emailReports", TimesheetEmail("Daily timesheet", "day", attachmentType: "csv"))).EnsureSuccessStatusCode();
        var runner = server.Services.GetRequiredService<Oblatix.ManicTime.Server.Web.ScopedTasks.IScopedTaskRunner>();
        // The run time is 00:30 on the day after tomorrow, past the report's 00:00 on the day
        // after the reported day.
        Task SendScheduledAsync() => runner.ExecuteAsync<Oblatix.ManicTime.Server.Timesheets.EmailReports.TimesheetReportEmailSender>(
            s => s.SendScheduledReportsAsync(tomorrow.AddDays(1).AddMinutes(30), CancellationToken.None));

        await SendScheduledAsync();
        var mail = await sink.NextAsync();
        // The same run time a second time must send nothing, since the report already went for
        // that time.
        await SendScheduledAsync();

        Assert.Equal($"Daily timesheet ({tomorrow:M/d/yyyy}) - ManicTime", mail.Subject);
        // Row 0 is the header; the data row shows the administrator's hour on Acme.
        Assert.Equal(new[] { "Admin", "Acme", "1" }, AttachedTimesheet(mail)[1]);
        Assert.False(sink.HasMail);
    }
}
