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
    private const string Admin = "admin@example.com";

    /// <summary>
    /// A server of the ManicTime sign-in with the settings, its administrator signed in on <see cref="ServerRunner.Client"/>
    /// and the employee ed@example.com (archived over the one seat) on the client returned.
    /// </summary>
    private static async Task<(ServerRunner Server, HttpClient Employee)> StartWithEmployeeAsync(object settings)
    {
        var server = ServerRunner.Start(new DynamicSettings(new { web = new { authentication = new { type = "ManicTime" } } }).Merge(new DynamicSettings(settings)));
        var services = await server.CreateServicesAsync();
        await services.GetRequiredService<SecurityServiceFactory>().Create("ManicTime").AddAdministratorAsync(Admin, "First1pass", CancellationToken.None);
        var userService = services.GetRequiredService<IUserService>();
        await userService.CreateUserAsync(userService.CreateUserSource("ed@example.com", "Ed Employee", lockSecret: "invitation"), CancellationToken.None);
        (await AccountTests.LoginAsync(server, Admin, "First1pass")).EnsureSuccessStatusCode();
        var employee = new HttpClient { BaseAddress = server.Client.BaseAddress };
        (await employee.PostAsync("ui-api/account/setPassword?secret=invitation", System.Net.Http.Json.JsonContent.Create(new { password = "Second2pass", confirmPassword = "Second2pass" }))).EnsureSuccessStatusCode();
        return (server, employee);
    }

    /// <summary>The employee asks the administrator for leave in March 2025; the leave.</summary>
    private static async Task<JToken> RequestLeaveAsync(ServerRunner server, HttpClient employee)
    {
        var adminId = (await (await server.CreateServicesAsync()).GetRequiredService<IUserDatabase>().GetAllUsersAsync(CancellationToken.None)).Single(u => u.Username == Admin).UserId;
        var typeId = (int)JObject.Parse(await employee.GetStringAsync("ui-api/leaveType/all"))["types"].Single(t => (string)t["name"] == "Other")["id"];
        (await employee.PostAsync($"ui-api/leave/edit?from=2025-03-03&to=2025-03-07&typeId={typeId}&approverId={adminId}", null)).EnsureSuccessStatusCode();
        return JArray.Parse(await employee.GetStringAsync("ui-api/leave/currentUserAll?year=2025")).Single();
    }

    [Fact]
    public async Task LeaveStepsMailTheApproverAndTheEmployee()
    {
        using var sink = new SmtpSink();
        var (server, employee) = await StartWithEmployeeAsync(new { leave = new { approvalRequired = true }, email = new { hostName = "127.0.0.1", port = sink.Port, fromAddress = "leave@example.com" } });
        using var _ = server;

        var leave = await RequestLeaveAsync(server, employee);
        var request = await sink.NextAsync();
        (await server.Client.PostAsync($"ui-api/leaveRequests/setApproved?id={leave["id"]}&isApproved=false&approverNotes=Busy%20week&timestamp={leave["timestamp"]}", null)).EnsureSuccessStatusCode();
        var denial = await sink.NextAsync();

        Assert.Equal((Admin, "leave@example.com", "New leave request from Ed Employee"), (request.To.Mailboxes.Single().Address, request.From.Mailboxes.Single().Address, request.Subject));
        Assert.Contains("Ed Employee", request.HtmlBody);
        Assert.Contains("/private/personal/leave-requests\"", request.HtmlBody);
        Assert.Equal(("ed@example.com", "Leave request denied"), (denial.To.Mailboxes.Single().Address, denial.Subject));
        Assert.Contains("Busy week", denial.HtmlBody);
    }

    [Fact]
    public async Task AMailThatCannotGoIsLoggedAndTheStepStands()
    {
        int closedPort;
        using (var closed = new SmtpSink())
            closedPort = closed.Port;
        var (server, employee) = await StartWithEmployeeAsync(new { leave = new { approvalRequired = true }, email = new { hostName = "127.0.0.1", port = closedPort } });
        using var _ = server;

        Assert.Equal("pending", (string)(await RequestLeaveAsync(server, employee))["approved"]);
        await VendorServicesTests.WaitForLogLineAsync(server, "Connection refused");
    }

    [Fact]
    public async Task WithAMailingUrlMailGoesToTheWebMailingService()
    {
        using var stub = new VendorServicesStub();
        var (server, employee) = await StartWithEmployeeAsync(new { leave = new { approvalRequired = true }, mailing = new { url = stub.Url + "/Mail/send" } });
        using var _ = server;

        await RequestLeaveAsync(server, employee);
        for (var i = 0; i < 100 && Directory.GetFiles(stub.ReportsDir).Length == 0; i++)
            await Task.Delay(100);
        var mail = JObject.Parse(await File.ReadAllTextAsync(Assert.Single(Directory.GetFiles(stub.ReportsDir))));

        Assert.Equal(new[] { Admin }, mail["to"].ToObject<string[]>());
        Assert.Equal("New leave request from Ed Employee", (string)mail["subject"]);
        Assert.Contains("Ed Employee", (string)mail["htmlContent"]);
    }
}
