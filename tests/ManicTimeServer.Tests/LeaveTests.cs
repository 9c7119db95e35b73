/*
 * End-to-end tests of leave handling, each starting a fresh server through StartAsync with
 * approval required on or off. Office bundles that server with a service provider over the same
 * storage and the two users' ids. Its helpers send requests as the user given in the Test-User
 * header and assert success before parsing the JSON reply. The tests also read notifications and
 * documents straight from the DocumentDatabase. They cover working-day counts, timestamp
 * concurrency, the approve, reject and delete-request flows, allowance and carry-over arithmetic,
 * leave-type management and cleanup when a user is deleted.
 */
using System.Net;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.Web.ScopedTasks;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Users;

namespace ManicTimeServer.Tests;

/// <summary>
/// Leave over ui-api/leave, leaveRequests, leaveType and annualLeave, for two users the Test-User header names: an
/// approver with the administrator role and an employee (archived over the one seat, with the regular role).
/// </summary>
public class LeaveTests
{
    /// <summary>
    /// The part before the semicolon is the username that StartAsync and the assertions look up.
    /// </summary>
    private const string Approver = "approver;Ann Approver";
    private const string Employee = "employee;Ed Employee";

    /// <summary>
    /// Dispose only disposes the server.
    /// </summary>
    private sealed class Office : IDisposable
    {
        public ServerRunner Server { get; init; }

        public IServiceProvider Services { get; init; }

        public int ApproverId { get; init; }

        public int EmployeeId { get; init; }

        /// <summary>
        /// Sends a JSON body only when one is given and does not check the status, so tests use it
        /// where a failure is expected.
        /// </summary>
        public Task<HttpResponseMessage> SendAsync(string user, HttpMethod method, string path, object body = null) =>
            Server.Client.SendAsync(new HttpRequestMessage(method, path)
            {
                Headers = { { "Test-User", user } },
                Content = body == null ? null : new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")
            });

        /// <summary>
        /// A failure message carries the method, path, status and body. An empty reply yields null
        /// rather than a parse error.
        /// </summary>
        public async Task<JToken> JsonAsync(string user, HttpMethod method, string path, object body = null)
        {
            var response = await SendAsync(user, method, path, body);
            var text = await response.Content.ReadAsStringAsync();
            Assert.True(response.IsSuccessStatusCode, $"{method} {path}: {(int)response.StatusCode} {text}");
            return text.Length == 0 ? null : JToken.Parse(text);
        }

        public Task<JToken> GetAsync(string user, string path) => JsonAsync(user, HttpMethod.Get, path);

        public Task<JToken> PostAsync(string user, string path, object body = null) => JsonAsync(user, HttpMethod.Post, path, body);

        /// <summary>
        /// Reads the type list as the employee. Single throws if the name is missing or appears
        /// twice.
        /// </summary>
        public async Task<int> TypeIdAsync(string name) =>
            (int)(await GetAsync(Employee, "ui-api/leaveType/all"))["types"].Single(t => (string)t["name"] == name)["id"];

        /// <summary>
        /// Reads every Notification and filters by user in memory. JToken.FromObject keeps the C#
        /// property names, so callers index by names such as "Key" and "ContentTranslationKey".
        /// </summary>
        public async Task<JToken[]> NotificationsAsync(int userId) =>
            (await Services.GetRequiredService<DocumentDatabase>().GetAsync<Notification>(DocumentQuery.All))
            .Where(n => n.UserId == userId).Select(JToken.FromObject).ToArray();

        public void Dispose() => Server.Dispose();
    }

    private static async Task<Office> StartAsync(bool approvalRequired)
    {
        // The anonymous object supplies the leave.approvalRequired setting, along with the
        // "-testmode" argument.
        var server = ServerRunner.Start(new { leave = new { approvalRequired } }, "-testmode");
        // Each user makes one request before the user list is read; the Single lookups below need
        // both usernames to exist by then.
        foreach (var user in new[] { Approver, Employee })
            await server.Client.SendAsync(new HttpRequestMessage(HttpMethod.Get, "ui-api/leaveType/all") { Headers = { { "Test-User", user } } });

        var services = await server.CreateServicesAsync();
        var users = await services.GetRequiredService<IUserDatabase>().GetAllUsersAsync(CancellationToken.None);
        var approverId = users.Single(u => u.Username == "approver").UserId;
        // Only the approver gets the server Administrator role; the employee keeps no extra role,
        // which the refusals in the tests rely on.
        await services.GetRequiredService<ServerRoleDatabase>().AddMembersAsync(
            new ResourceRoleKey(ResourceKey.Server, ServerRole.Administrator.ServerRoleId), CancellationToken.None, approverId);
        return new Office { Server = server, Services = services, ApproverId = approverId, EmployeeId = users.Single(u => u.Username == "employee").UserId };
    }

    [Fact]
    public async Task AnEmployeeRequestsEditsListsAndDeletesLeave()
    {
        using var office = await StartAsync(approvalRequired: false);
        var other = await office.TypeIdAsync("Other");

        // 2025-03-03 to 2025-03-07 runs Monday to Friday, which is the 5 working days asserted
        // below.
        var created = await office.PostAsync(Employee, $"ui-api/leave/edit?from=2025-03-03&to=2025-03-07&typeId={other}");
        // Touches 2025-03-07, already taken, and is refused with "invalidOperation" in a
        // successful response rather than an error status.
        var overlapping = await office.PostAsync(Employee, $"ui-api/leave/edit?from=2025-03-07&to=2025-03-10&typeId={other}");
        // The end date is before the start date, so the request fails with an error status.
        var backwards = await office.SendAsync(Employee, HttpMethod.Post, $"ui-api/leave/edit?from=2025-04-10&to=2025-04-07&typeId={other}");
        var leave = (await office.GetAsync(Employee, "ui-api/leave/currentUserAll?year=2025")).Single();

        Assert.Equal("success", (string)created["result"]);
        Assert.Equal("invalidOperation", (string)overlapping["result"]);
        Assert.False(backwards.IsSuccessStatusCode);
        Assert.Equal(5, (int)leave["noOfWorkingDays"]);
        Assert.Equal("notRequired", (string)leave["approved"]);

        var id = (int)leave["id"];
        // Carries the timestamp read above, so the first post succeeds and the identical second
        // post is stale and reports "concurrencyError".
        var edit = $"ui-api/leave/edit?id={id}&from=2025-03-03&to=2025-03-04&typeId={other}&timestamp={leave["timestamp"]}";
        Assert.Equal("success", (string)(await office.PostAsync(Employee, edit))["result"]);
        Assert.Equal("concurrencyError", (string)(await office.PostAsync(Employee, edit))["result"]);
        var viewed = await office.GetAsync(Approver, $"ui-api/leave?id={id}");
        Assert.Equal("employee", (string)viewed["user"]["username"]);
        // Monday and Tuesday, 2025-03-03 to 2025-03-04, give 2 working days.
        Assert.Equal(2, (int)viewed["noOfWorkingDays"]);

        await office.PostAsync(Employee, $"ui-api/leave/delete?id={id}");
        Assert.Empty(await office.GetAsync(Employee, "ui-api/leave/currentUserAll?year=2025"));
        Assert.Equal(HttpStatusCode.NotFound, (await office.SendAsync(Employee, HttpMethod.Get, $"ui-api/leave?id={id}")).StatusCode);
    }

    [Fact]
    public async Task TheApproverApprovesOrRejectsRequestsAndDeletionsAndTheyAreNotified()
    {
        using var office = await StartAsync(approvalRequired: true);
        var other = await office.TypeIdAsync("Other");
        // Returns null once the employee has no leave in 2025.
        async Task<JToken> LeaveAsync() => (await office.GetAsync(Employee, "ui-api/leave/currentUserAll?year=2025")).SingleOrDefault();
        async Task<string[]> NotifiedAsync(int userId) => (await office.NotificationsAsync(userId)).Select(n => (string)n["ContentTranslationKey"]).ToArray();

        var approvers = await office.GetAsync(Employee, "ui-api/leave/approverList");
        await office.PostAsync(Employee, $"ui-api/leave/edit?from=2025-03-03&to=2025-03-07&typeId={other}&approverId={office.ApproverId}");
        var leave = await LeaveAsync();
        var inbox = (await office.GetAsync(Approver, "ui-api/leaveRequests/getAllUnapproved"))["approvalLeaves"].Single();
        // Timestamp 1 does not match the stored one, so this call returns false and changes
        // nothing; the call after it uses the real timestamp.
        var approveWithStaleTimestamp = await office.PostAsync(Approver, $"ui-api/leaveRequests/setApproved?id={leave["id"]}&isApproved=true&timestamp=1");
        var approve = await office.PostAsync(Approver, $"ui-api/leaveRequests/setApproved?id={leave["id"]}&isApproved=true&timestamp={leave["timestamp"]}");

        Assert.Equal("approver", (string)approvers.Single()["username"]);
        Assert.Equal("pending", (string)leave["approved"]);
        Assert.Equal(5, (int)inbox["noOfWorkingDays"]);
        Assert.Equal($"approveLeave/{leave["id"]}", (string)(await office.NotificationsAsync(office.ApproverId)).Single()["Key"]);
        Assert.False((bool)approveWithStaleTimestamp);
        Assert.True((bool)approve);
        Assert.Equal("approved", (string)(leave = await LeaveAsync())["approved"]);
        Assert.Contains("notifications.approvedLeave", await NotifiedAsync(office.EmployeeId));
        // With approval required, approved leave cannot be deleted directly, only through
        // requestDelete.
        Assert.False((await office.SendAsync(Employee, HttpMethod.Post, $"ui-api/leave/delete?id={leave["id"]}")).IsSuccessStatusCode);

        // The timestamp is appended at each use because every state change moves it on.
        var deletion = $"ui-api/leave/requestDelete?id={leave["id"]}&approverId={office.ApproverId}&timestamp=";
        await office.PostAsync(Employee, deletion + leave["timestamp"]);
        Assert.Equal("deleteRequested", (string)(leave = await LeaveAsync())["approved"]);
        // Cancelling returns the leave to approved, so a fresh timestamp is read before asking for
        // deletion again.
        await office.PostAsync(Employee, $"ui-api/leave/cancelDeleteLeaveRequest?id={leave["id"]}&timestamp={leave["timestamp"]}");
        await office.PostAsync(Employee, deletion + (leave = await LeaveAsync())["timestamp"]);
        Assert.Equal("deleteRequested", (string)(await office.GetAsync(Approver, "ui-api/leaveRequests/getAllUnapproved"))["approvalLeaves"].Single()["approved"]);
        // Refusing the deletion keeps the leave approved and sends the notes to the employee in
        // the "[reasonMessage]" translation value.
        await office.PostAsync(Approver, $"ui-api/leaveRequests/setDeleteApproved?id={leave["id"]}&isDeleteApproved=false&approverNotes=busy&timestamp={(await LeaveAsync())["timestamp"]}");
        Assert.Equal("approved", (string)(leave = await LeaveAsync())["approved"]);
        Assert.Contains(await office.NotificationsAsync(office.EmployeeId), n => ((string)n["TranslationValues"]["[reasonMessage]"]).Contains("busy"));
        await office.PostAsync(Employee, deletion + leave["timestamp"]);
        // Approving the deletion removes the leave outright.
        await office.PostAsync(Approver, $"ui-api/leaveRequests/setDeleteApproved?id={leave["id"]}&isDeleteApproved=true&timestamp={(await LeaveAsync())["timestamp"]}");
        Assert.Null(await LeaveAsync());
        Assert.Contains("notifications.leaveDeleted", await NotifiedAsync(office.EmployeeId));

        await office.PostAsync(Employee, $"ui-api/leave/edit?from=2025-05-05&to=2025-05-05&typeId={other}&approverId={office.ApproverId}");
        // Refusing a new request removes it instead of keeping it as denied.
        await office.PostAsync(Approver, $"ui-api/leaveRequests/setApproved?id={(await LeaveAsync())["id"]}&isApproved=false&approverNotes=no&timestamp={(await LeaveAsync())["timestamp"]}");
        Assert.Null(await LeaveAsync());
        Assert.Contains("notifications.deniedLeave", await NotifiedAsync(office.EmployeeId));
    }

    [Fact]
    public async Task TheAllowanceAndItsCarryOverCountAnnualLeave()
    {
        using var office = await StartAsync(approvalRequired: false);
        var annual = await office.TypeIdAsync("Annual leave");
        // 20 days plus 2 carry-over days, and the carry-over expires on 2025-03-31.
        var allowance = new { year = 2025, carryOverExpDate = "2025-03-31", users = new[] { new { numberOfDays = 20, userId = office.EmployeeId, username = "employee", carryOverDays = 2 } } };

        await office.PostAsync(Approver, "ui-api/annualLeave/settings?enabled=true");
        await office.PostAsync(Approver, "ui-api/annualLeave/save", allowance);
        // An expiry in 2026 falls outside the 2025 allowance and is rejected with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await office.SendAsync(Approver, HttpMethod.Post, "ui-api/annualLeave/save", allowance with { carryOverExpDate = "2026-01-31" })).StatusCode);
        // Five working days taken before the carry-over expiry use up the 2 carry-over days first,
        // then 3 of the 20, leaving 17 and 0 carry-over.
        await office.PostAsync(Employee, $"ui-api/leave/edit?from=2025-03-03&to=2025-03-07&typeId={annual}");

        var allowances = await office.GetAsync(Approver, "ui-api/annualLeave?year=2025");
        // 2025-06-02 to 2025-06-27 is four Monday-to-Friday weeks, 20 days, which exceed the 17
        // remaining by 3.
        var preview = await office.GetAsync(Employee, "ui-api/leave/newAnnualLeaveSummary?newLeaveFrom=2025-06-02&newLeaveTo=2025-06-27");
        var legend = await office.GetAsync(Employee, "ui-api/leave/leaveLegendForUsers?year=2025");
        var chart = await office.GetAsync(Employee, "ui-api/leave/userChartData?year=2025");
        var summary = await office.GetAsync(Approver, "ui-api/leave/leaveSummaryForYear?year=2025");
        // Asked from 2026, the 17 days left in 2025 are reported as remaining from the previous
        // year.
        var remaining = await office.GetAsync(Approver, $"ui-api/annualLeave/remainingPreviousYear?currentYear=2026&userIds={office.EmployeeId}");

        Assert.True((bool)(await office.GetAsync(Employee, "ui-api/annualLeave/settings"))["enabled"]);
        Assert.Equal(2, (int)allowances.Single(a => (int)a["user"]["id"] == office.EmployeeId)["carryOverDays"]);
        Assert.Equal(20, (int)preview["workDays"]);
        Assert.Equal(3, (int)preview["annualLeaveDaysExceeded"]);
        Assert.Equal(17, (int)legend["annualLeaveRemaining"]["totalDaysRemaining"]);
        Assert.Equal(0, (int)legend["annualLeaveRemaining"]["carryOverDaysRemaining"]);
        Assert.Equal(5, (int)legend["types"].Single()["totalWorkDays"]);
        Assert.Equal(5, (int)chart["headerItems"].Single()["workDays"]);
        // 104 is the number of Saturdays and Sundays in 2025, and 5 is the working days of the
        // leave.
        Assert.Equal(104 + 5, chart["items"].Count());
        Assert.Equal(5, (int)summary.Single(s => (string)s["user"]["username"] == "employee")["totalLeaveDays"]);
        Assert.Equal(17, (int)remaining.Single()["remainingDays"]);
        // Year 0 selects the current UTC year.
        Assert.Equal(DateTime.UtcNow.Year, (int)(await office.GetAsync(Employee, "ui-api/leave/leaveLegendForUsers?year=0"))["annualLeaveRemaining"]["year"]);
        Assert.Contains(await office.GetAsync(Approver, "ui-api/leave/leaveSummaryForYear?year=0"), s => (int)s["annualLeaveRemaining"]["year"] == DateTime.UtcNow.Year);
        // Without the administrator role the employee is refused the yearly summary.
        Assert.False((await office.SendAsync(Employee, HttpMethod.Get, "ui-api/leave/leaveSummaryForYear?year=2025")).IsSuccessStatusCode);
    }

    [Fact]
    public async Task LeaveTypesAreListedEditedAndDeletedWithTheirLeave()
    {
        using var office = await StartAsync(approvalRequired: false);
        var types = (await office.GetAsync(Employee, "ui-api/leaveType/all"))["types"];
        // The list is captured before any type is added, so it holds only the three default types,
        // Annual leave first.
        var annual = types.First();

        // %23 is the URL-encoded "#" of the colour. The employee lacks the administrator role, so
        // creating a type fails.
        Assert.False((await office.SendAsync(Employee, HttpMethod.Post, "ui-api/leaveType/edit?name=Mine&color=%23123456")).IsSuccessStatusCode);
        await office.PostAsync(Approver, "ui-api/leaveType/edit?name=Training&color=%23123456");
        var training = await office.TypeIdAsync("Training");
        // Passing the id turns the same endpoint into a rename and recolour.
        await office.PostAsync(Approver, $"ui-api/leaveType/edit?id={training}&name=Courses&color=%23654321");
        await office.PostAsync(Employee, $"ui-api/leave/edit?from=2025-03-03&to=2025-03-03&typeId={training}");

        Assert.Equal(new[] { "Annual leave", "Other", "Sick leave" }, types.Select(t => (string)t["name"]));
        Assert.Equal("AnnualLeave", (string)annual["specialType"]);
        Assert.False((bool)annual["isEditable"]);
        Assert.Equal("Courses", (string)(await office.GetAsync(Employee, $"ui-api/leaveType?id={training}"))["name"]);
        // confirmDelete reports how many leave entries use the type: the single day booked above.
        Assert.Equal(1, (int)await office.PostAsync(Approver, $"ui-api/leaveType/confirmDelete?id={training}"));
        // The special Annual leave type cannot be deleted.
        Assert.False((await office.SendAsync(Approver, HttpMethod.Post, $"ui-api/leaveType/delete?id={annual["id"]}")).IsSuccessStatusCode);
        // Deleting the type also deletes the leave that used it, so the type count falls back to 3
        // and the employee has no leave left.
        await office.PostAsync(Approver, $"ui-api/leaveType/delete?id={training}");
        Assert.Equal(3, (await office.GetAsync(Employee, "ui-api/leaveType/all"))["types"].Count());
        Assert.Empty(await office.GetAsync(Employee, "ui-api/leave/currentUserAll?year=2025"));

        // Starts false because StartAsync set approvalRequired to false.
        Assert.False((bool)(await office.GetAsync(Approver, "ui-api/leaveType/allAdmin"))["isApprovalRequired"]);
        Assert.False((await office.SendAsync(Employee, HttpMethod.Post, "ui-api/leaveType/saveApprovalRequired?approvalRequired=true")).IsSuccessStatusCode);
        await office.PostAsync(Approver, "ui-api/leaveType/saveApprovalRequired?approvalRequired=true");
        var admin = await office.GetAsync(Approver, "ui-api/leaveType/allAdmin");
        Assert.True((bool)admin["isApprovalRequired"]);
        Assert.True((bool)admin["contentEditorExists"]);
    }

    [Fact]
    public async Task DeletingAUserRemovesItsLeaveAndAllowances()
    {
        using var office = await StartAsync(approvalRequired: false);
        await office.PostAsync(Employee, $"ui-api/leave/edit?from=2025-03-03&to=2025-03-03&typeId={await office.TypeIdAsync("Other")}");
        await office.PostAsync(Approver, "ui-api/annualLeave/save", new { year = 2025, users = new[] { new { numberOfDays = 20, userId = office.EmployeeId, username = "employee" } } });

        // The deletion runs through the scoped task runner and not over HTTP; afterwards no leave
        // or annual-leave document may remain, though the employee had one of each.
        await office.Services.GetRequiredService<IScopedTaskRunner>().ExecuteAsync<IUserService>(u => u.DeleteAsync(office.EmployeeId, CancellationToken.None));

        var documents = office.Services.GetRequiredService<DocumentDatabase>();
        Assert.Empty(await documents.GetAsync<LeaveDocument>(DocumentQuery.All));
        Assert.Empty(await documents.GetAsync<AnnualLeaveDocument>(DocumentQuery.All));
    }
}
