/*
 * Integration tests that start a server with ManicTime sign-in, add an administrator, then drive
 * the ui-api account, license and leave-type endpoints over HTTP. Sign-in state lives in the
 * session of the client that made the request. Some tests also reach into the server's services to
 * create a user, read the stored reset secret, backdate it, or run the expired-reset cleanup.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.Web.ScopedTasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Users;

namespace ManicTimeServer.Tests;

public class AccountTests
{
    private const string Admin = "admin@example.com";

    internal static async Task<ServerRunner> StartWithAdministratorAsync(object demo = null)
    {
        var server = ServerRunner.Start(new { web = new { authentication = new { type = "ManicTime" } }, demo });
        var services = await server.CreateServicesAsync();
        Assert.Equal(AddAdministratorResult.Created,
            await services.GetRequiredService<SecurityServiceFactory>().Create("ManicTime").AddAdministratorAsync(Admin, "First1pass", CancellationToken.None));
        return server;
    }

    /// <summary>
    /// Answers 204 when the credentials sign the client's session in and 401 when they are refused.
    /// rememberMe is false in every call.
    /// </summary>
    internal static Task<HttpResponseMessage> LoginAsync(ServerRunner server, string username, string password) =>
        server.PostJsonAsync("ui-api/account/login", new { username, password, rememberMe = false });

    [Fact]
    public async Task AdministratorSignsInChangesPasswordAndSignsOut()
    {
        using var server = await StartWithAdministratorAsync();

        Assert.Equal(HttpStatusCode.Unauthorized, (await LoginAsync(server, Admin, "wrong")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await LoginAsync(server, Admin, "First1pass")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await server.Client.GetAsync("ui-api/license")).StatusCode);
        // A second client with its own session, used to see how a password change affects sessions
        // other than the one that made it.
        using var otherBrowser = new HttpClient { BaseAddress = server.Client.BaseAddress };
        Assert.Equal(HttpStatusCode.NoContent, (await otherBrowser.PostAsJsonAsync("ui-api/account/login", new { username = Admin, password = "First1pass" })).StatusCode);

        // A wrong old password and a weak new one come back as flags in the JSON body, not as
        // status codes. Both flags are false here.
        var wrongOld = JObject.Parse(await (await server.PostJsonAsync("ui-api/account/changePassword", new { oldPassword = "nope", password = "Second2pass", confirmPassword = "Second2pass" })).Content.ReadAsStringAsync());
        var weak = JObject.Parse(await (await server.PostJsonAsync("ui-api/account/changePassword", new { oldPassword = "First1pass", password = "short", confirmPassword = "short" })).Content.ReadAsStringAsync());
        Assert.False((bool)wrongOld["oldPasswordSuccess"]);
        Assert.False((bool)weak["passwordSuccess"]);
        Assert.Equal(HttpStatusCode.NoContent, (await server.PostJsonAsync("ui-api/account/changePassword", new { oldPassword = "First1pass", password = "Second2pass", confirmPassword = "Second2pass" })).StatusCode);
        // After the change, the session that made it keeps access, while the other browser's
        // earlier session is rejected with 401.
        Assert.Equal(HttpStatusCode.NoContent, (await server.Client.GetAsync("ui-api/license")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await otherBrowser.GetAsync("ui-api/license")).StatusCode);

        // Logging out ends the session. After that the old password is refused and only
        // Second2pass signs in.
        Assert.Equal(HttpStatusCode.NoContent, (await server.PostJsonAsync("ui-api/account/logout", new { })).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Client.GetAsync("ui-api/license")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await LoginAsync(server, Admin, "First1pass")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await LoginAsync(server, Admin, "Second2pass")).StatusCode);
    }

    [Fact]
    public async Task AUserInvitedOverTheSeatLimitIsArchived()
    {
        using var server = await StartWithAdministratorAsync();
        {
            var services = await server.CreateServicesAsync();
            var userService = services.GetRequiredService<IUserService>();
            // A lock secret makes this an invited user. With the administrator already stored, the
            // new user is saved as Archived.
            var invited = await userService.CreateUserAsync(userService.CreateUserSource("second@example.com", "Second", lockSecret: "invitation"), CancellationToken.None);
            Assert.Equal((int)ServerUserStatus.Archived, invited.ActiveStatus);
        }

        // The lock secret in the query lets the invited user set a password. The license change
        // that follows is refused with "User is archived".
        Assert.Equal(HttpStatusCode.NoContent, (await server.PostJsonAsync("ui-api/account/setPassword?secret=invitation", new { password = "Second2pass", confirmPassword = "Second2pass" })).StatusCode);
        var response = await server.PostJsonAsync("ui-api/license", new { licenseType = "trial" });

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal("User is archived", (string)JObject.Parse(await response.Content.ReadAsStringAsync())["message"]);
    }

    [Fact]
    public async Task AResetLinkSetsThePasswordOnceAndElapses()
    {
        using var server = await StartWithAdministratorAsync();
        var services = await server.CreateServicesAsync();
        var userDatabase = services.GetRequiredService<IUserDatabase>();
        async Task<ServerUser> AdminAsync() => (await userDatabase.GetAsync(UserDatabaseQuery.All, CancellationToken.None)).Single();

        Assert.Equal(HttpStatusCode.NoContent, (await server.PostJsonAsync("ui-api/account/forgotPassword", new { email = Admin })).StatusCode);
        // The reset secret is stored encrypted, so the test decrypts it to build the link that a
        // mail would carry.
        var link = "ui-api/account/setPassword?secret=" + EncryptionHelper.Decrypt((await AdminAsync()).PasswordResetSecret);
        var newPassword = new { password = "Reset3pass", confirmPassword = "Reset3pass" };

        Assert.Equal(HttpStatusCode.NoContent, (await server.PostJsonAsync(link, newPassword)).StatusCode);
        // The link works only once. The second use answers 404 because setting the password
        // cleared the secret.
        Assert.Equal(HttpStatusCode.NotFound, (await server.PostJsonAsync(link, newPassword)).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await LoginAsync(server, Admin, "Reset3pass")).StatusCode);

        await server.PostJsonAsync("ui-api/account/forgotPassword", new { email = Admin });
        // Backdating the reset by two days makes the cleanup, run in its own scope, treat it as
        // expired and clear the secret.
        await userDatabase.SaveAsync((await AdminAsync()) with { PasswordResetDate = DateTime.Now.AddDays(-2) }, CancellationToken.None);
        await services.GetRequiredService<IScopedTaskRunner>().ExecuteAsync<IUserService>(u => u.RemoveAllExpiredPasswordResetsAsync(CancellationToken.None));
        Assert.Null((await AdminAsync()).PasswordResetSecret);
    }

    [Fact]
    public async Task MadeUpLicenseKeysAreRefusedAndTheTrialIsStored()
    {
        using var server = await StartWithAdministratorAsync();
        await LoginAsync(server, Admin, "First1pass");

        var check = await server.GetJsonAsync<JObject>("ui-api/license/check?licenseName=Someone&licenseKey=ABCD-1234");
        var post = await server.PostJsonAsync("ui-api/license", new { licenseType = "license", licenseName = "Someone", licenseKey = "ABCD-1234" });
        // GET license answers 204 while no license is stored. So afterKey shows that the refused
        // key was not kept, and only the trial later returns a body with licenseType.
        var afterKey = await server.Client.GetAsync("ui-api/license");
        await server.PostJsonAsync("ui-api/license", new { licenseType = "trial" });

        Assert.Equal("Invalid", (string)check["errorMessage"]);
        Assert.Equal(HttpStatusCode.BadRequest, post.StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, afterKey.StatusCode);
        Assert.Equal("trial", (string)(await server.GetJsonAsync<JObject>("ui-api/license"))["licenseType"]);
    }

    [Fact]
    public async Task DemoVisitorsReadButChangeNothingUnlessTheyHaveTheAdminKey()
    {
        using var server = await StartWithAdministratorAsync(new { enabled = true, adminKey = "letmein" });

        // In demo mode an anonymous client can read the license without signing in. Its trial
        // post, however, is not stored, and its approval toggle leaves the setting unchanged.
        Assert.Equal(HttpStatusCode.NoContent, (await server.Client.GetAsync("ui-api/license")).StatusCode);
        await server.PostJsonAsync("ui-api/license", new { licenseType = "trial" });
        Assert.Equal(HttpStatusCode.NoContent, (await server.Client.GetAsync("ui-api/license")).StatusCode);
        var approvalRequired = (bool)(await server.GetJsonAsync<JObject>("ui-api/leaveType/allAdmin"))["isApprovalRequired"];
        await server.Client.PostAsync($"ui-api/leaveType/saveApprovalRequired?approvalRequired={!approvalRequired}", null);
        Assert.Equal(approvalRequired, (bool)(await server.GetJsonAsync<JObject>("ui-api/leaveType/allAdmin"))["isApprovalRequired"]);

        using var admin = new HttpClient { BaseAddress = server.Client.BaseAddress };
        // The demoAdminKey query gives this fresh client's session the right to change data, so
        // its trial post is stored.
        await admin.GetAsync("ui-api/license?demoAdminKey=letmein");
        await admin.PostAsync("ui-api/license", new StringContent("{\"licenseType\":\"trial\"}", System.Text.Encoding.UTF8, "application/json"));
        Assert.Equal("trial", (string)JObject.Parse(await admin.GetStringAsync("ui-api/license"))["licenseType"]);
    }

    [Fact]
    public async Task TheTestUserHeaderNamesAUserOnlyInTestMode()
    {
        // The -testmode argument makes the server accept the Test-User header as the signed-in
        // user. Without the header, or on a normal server, the same request answers 401.
        using var testMode = ServerRunner.Start(null, "-testmode");
        using var normal = ServerRunner.Start();
        HttpRequestMessage Request() => new(HttpMethod.Get, "ui-api/license") { Headers = { { "Test-User", "tester" } } };

        Assert.Equal(HttpStatusCode.NoContent, (await testMode.Client.SendAsync(Request())).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await testMode.Client.GetAsync("ui-api/license")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await normal.Client.SendAsync(Request())).StatusCode);
    }
}
