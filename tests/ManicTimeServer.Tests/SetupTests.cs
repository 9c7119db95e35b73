/*
 * Drives the setup app's pages through SetupRunner, then checks what setup leaves behind: the
 * settings file, the databases it makes, and a server later started over the same folder with
 * ServerRunner.StartIn. Most tests first call ConnectAsync, which gives null when the configured
 * database connects and otherwise the address of the page to open. Pages are driven by setting
 * input values with Change and clicking buttons by their text. Each test then waits up to thirty
 * seconds for the asynchronous page work to show. The last two tests call the server's HTTP setup
 * endpoints instead.
 */
using System.Net;
using System.Net.Sockets;
using AngleSharp.Dom;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Npgsql;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Licensing;
using Oblatix.ManicTime.Server.Setup.DatabaseConnectionHandling;
using Oblatix.ManicTime.Server.Setup.DatabaseHandling;
using Oblatix.ManicTime.Server.Setup.Pages.ConfigPages.Administrators;
using Oblatix.ManicTime.Server.Setup.Pages.ConfigPages.Authentication;
using Oblatix.ManicTime.Server.Setup.Pages.ConfigPages.Database;
using Oblatix.ManicTime.Server.Setup.Pages.ConfigPages.Https;
using Oblatix.ManicTime.Server.Setup.Pages.ConfigPages.Language;
using Oblatix.ManicTime.Server.Setup.Pages.ConfigPages.PortNumber;
using Oblatix.ManicTime.Server.Setup.Pages.ConfigPages.SetLicense;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.AppSettings;
using Index = Oblatix.ManicTime.Server.Setup.Pages.Index.Index;

namespace ManicTimeServer.Tests;

public class SetupTests
{
    /// <summary>
    /// Upper bound for every WaitForAssertion. The assertion is retried on each render until it
    /// passes or this time runs out.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Clicks the last button whose trimmed text matches exactly. When several buttons share that
    /// text, the last in document order wins, and Last throws if none matches.
    /// </summary>
    private static void Click<T>(IRenderedComponent<T> page, string text) where T : Microsoft.AspNetCore.Components.IComponent =>
        page.FindAll("button").Last(b => b.TextContent.Trim() == text).Click();

    /// <summary>
    /// Change raises the element's change event with the value, so the page's bound field updates
    /// as if the user had typed it.
    /// </summary>
    private static void Type<T>(IRenderedComponent<T> page, string selector, string value) where T : Microsoft.AspNetCore.Components.IComponent =>
        page.Find(selector).Change(value);

    [Fact]
    public async Task TheIndexListsEverySettingAndExitAsksAboutTheUnconfiguredOnes()
    {
        // Only the database provider is given, so the other settings stay unconfigured for the
        // index to report.
        using var setup = SetupRunner.Start(new { database = new { provider = "SQLite" } });
        Assert.Null(await setup.ConnectAsync());
        // Loose interop would answer confirm with false. This handler answers true for any call,
        // so Exit goes on, and it records each invocation so the message can be checked.
        var confirm = setup.Context.JSInterop.Setup<bool>("confirm", _ => true);
        confirm.SetResult(true);

        var index = setup.Open<Index>("");
        index.WaitForAssertion(() => Assert.Equal(7, index.FindAll(".setting-box").Count), Wait);

        // Keys each box by its title without the trailing colon, so "Port number:" becomes "Port
        // number". ToDictionary throws if two boxes share a title.
        var boxes = index.FindAll(".setting-box").ToDictionary(b => b.QuerySelector(".setting-title")!.TextContent.TrimEnd(':'), b => b);
        Assert.Equal("SQLite", boxes["Database"].QuerySelector(".setting-content b")!.TextContent);
        Assert.Equal("0", boxes["Administrators"].QuerySelector(".setting-content b")!.TextContent);
        // No administrators exist yet, so that box carries the warning class while the port box
        // does not.
        Assert.Contains("alert-warning", boxes["Administrators"].ClassName);
        Assert.DoesNotContain("alert-warning", boxes["Port number"].ClassName);
        Assert.DoesNotContain("Windows service", boxes.Keys);

        boxes["Port number"].QuerySelector("button")!.Click();
        index.WaitForAssertion(() => Assert.Equal("portNumber", setup.Location), Wait);

        Click(index, "Exit");
        index.WaitForAssertion(() => Assert.Equal("exit", setup.Location), Wait);
        // Single also asserts that Exit asked exactly once, naming the unconfigured Administrators
        // setting.
        Assert.Contains("Administrators", (string)confirm.Invocations.Single().Arguments[0]);
    }

    [Fact]
    public async Task ChoosingSqliteWritesTheSettingsFileAndMakesTheDatabases()
    {
        using var setup = SetupRunner.Start();
        // No provider is given, so ConnectAsync returns the provider page's address instead of
        // null.
        Assert.Equal("databaseProviders", await setup.ConnectAsync());

        var providers = setup.Open<DatabaseProviders>("databaseProviders");
        providers.Find("select").Change("SQLite");
        Click(providers, "Finish");

        // An empty relative path is the index. The checks below read the settings file and the
        // Data folder directly once Finish has returned there.
        providers.WaitForAssertion(() => Assert.Equal("", setup.Location), Wait);
        Assert.Equal("SQLite", (string)setup.SettingsFile.SelectToken("database.provider"));
        Assert.True(setup.Get<ISetupDatabaseServiceProvider>().IsInitialized);
        Assert.True(File.Exists(Path.Combine(setup.RootDir, "Data", "ManicTimeCore.db")));
    }

    [Fact]
    public async Task NewPostgreSqlDatabasesAreMadeAfterTheMistakesOnThePageAreShown()
    {
        // Needs a real PostgreSQL server named by this variable, and throws rather than skipping
        // when it is unset.
        var connectionString = new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("MANICTIME_TEST_POSTGRES")
            ?? throw new InvalidOperationException("MANICTIME_TEST_POSTGRES names the PostgreSQL server of the tests (see .ci/run)."));
        // Fixed names, dropped before and after the run, so the page always creates them new. If
        // an assertion fails, the final drop is skipped and the next run's first drop clears them.
        string[] databases = { "mts_setup_core", "mts_setup_reports" };
        async Task DropDatabasesAsync()
        {
            // Connects to the postgres database, since a database cannot be dropped by a session
            // connected to it. WITH (FORCE) ends other sessions on the target first.
            await using var admin = new NpgsqlConnection(connectionString.ConnectionString + ";Database=postgres");
            await admin.OpenAsync();
            foreach (var database in databases)
                await new NpgsqlCommand($"DROP DATABASE IF EXISTS {database} WITH (FORCE)", admin).ExecuteNonQueryAsync();
        }
        await DropDatabasesAsync();

        using (var setup = SetupRunner.Start())
        {
            // Fills the state that the earlier wizard pages would collect. The server name joins
            // host and port as "host:port".
            var state = setup.Get<DatabaseSetupState>();
            state.DatabaseProvider = "PostgreSql";
            state.ServerName = $"{connectionString.Host}:{connectionString.Port}";
            state.AdminUsername = connectionString.Username;
            state.AdminPassword = connectionString.Password;

            // newDb=true opens the page in its create-new mode. Waiting for the default core name
            // ensures the page has loaded before its fields are typed over.
            var settings = setup.Open<DatabaseSettings>("databaseSettings?newDb=true");
            settings.WaitForAssertion(() => Assert.Equal("ManicTimeCore", settings.Find("#coreName").GetAttribute("value")), Wait);
            // Both names are equal and the password is wrong, yet only the name clash is reported.
            // The password error appears only after the names differ, so the name check runs
            // first.
            Type(settings, "#coreName", databases[0]);
            Type(settings, "#reportsName", databases[0]);
            Type(settings, "#username", connectionString.Username);
            Type(settings, "#password", "wrong");
            Click(settings, "Finish");
            settings.WaitForAssertion(() => Assert.Equal("The Core and Reports databases must have different names.", settings.Find("p.text-danger").TextContent), Wait);

            Type(settings, "#reportsName", databases[1]);
            Click(settings, "Finish");
            settings.WaitForAssertion(() => Assert.Equal("The user exists, but this password is wrong for it.", settings.Find("p.text-danger").TextContent), Wait);

            Type(settings, "#password", connectionString.Password);
            Click(settings, "Finish");
            settings.WaitForAssertion(() => Assert.Equal("", setup.Location), Wait);

            Assert.Equal("PostgreSql", (string)setup.SettingsFile.SelectToken("database.provider"));
            // The reports database goes into its own connection string under reporting.database,
            // carrying the chosen name.
            Assert.Contains("Database=mts_setup_reports", (string)setup.SettingsFile.SelectToken("reporting.database.connectionString"));
            // Rendered directly without navigating, since the location is already the index.
            var index = setup.Context.Render<Index>();
            index.WaitForAssertion(() => Assert.Contains(index.FindAll(".setting-box"), b => b.TextContent.Contains("Administrators:0")), Wait);
        }

        // Reached only when every assertion above passed.
        await DropDatabasesAsync();
    }

    [Fact]
    public void OffWindowsSqlServerCredentialsAreTypedIn()
    {
        using var setup = SetupRunner.Start();
        // Only the provider is set before the credentials page is opened straight away.
        setup.Get<DatabaseSetupState>().DatabaseProvider = "MsSql";

        var credentials = setup.Open<DatabaseAdministratorCredentials>("databaseAdminCredentials");
        credentials.WaitForAssertion(() => Assert.False(credentials.Find("#adminName").HasAttribute("disabled")), Wait);
        Assert.False(credentials.Find("#adminPassword").HasAttribute("disabled"));
    }

    [Fact]
    public async Task TheFirstAdministratorAddedInSetupSignsInToTheServer()
    {
        // ManicTime authentication makes the page add an administrator by e-mail and password,
        // which the server's login later accepts.
        using var setup = SetupRunner.Start(new { database = new { provider = "SQLite" }, web = new { authentication = new { type = "ManicTime" } } });
        Assert.Null(await setup.ConnectAsync());

        var page = setup.Open<AddAdministrator>("addAdmin");
        // Find throws until the field renders, so this retry acts as the wait for the page.
        page.WaitForAssertion(() => page.Find("#email"), Wait);
        // Fills the password and its confirmation alike, so only the e-mail check and the password
        // policy can fail.
        void Add(string email, string password)
        {
            Type(page, "#email", email);
            Type(page, "#pass", password);
            Type(page, "#confirmPass", password);
            Click(page, "Add administrator");
        }

        Add("not-an-email", "First1pass");
        page.WaitForAssertion(() => Assert.Equal("Enter a valid e-mail address.", page.Find("p.text-danger").TextContent), Wait);
        Add("admin@example.com", "short");
        page.WaitForAssertion(() => Assert.Equal("The password does not meet the password policy.", page.Find("p.text-danger").TextContent), Wait);
        Add("admin@example.com", "First1pass");
        // The added address showing in the textarea marks success.
        page.WaitForAssertion(() => Assert.Equal("admin@example.com", page.Find("textarea").TextContent), Wait);

        // Releases setup's databases, so the server started next over the same folder opens them
        // itself.
        await setup.StopAsync();
        using var server = ServerRunner.StartIn(setup.RootDir);
        var login = await server.PostJsonAsync("ui-api/account/login", new { username = "admin@example.com", password = "First1pass", rememberMe = false });
        // 204 No Content is the success answer of the login call.
        Assert.Equal(HttpStatusCode.NoContent, login.StatusCode);
        // the defaults of a new installation, as a server that makes its own databases gets them
        Assert.NotNull(JObject.Parse(await server.Client.GetStringAsync("api/clientSettings"))["server"]);
        Assert.Equal(ActiveTimeSource.Both, server.AppSettings.GetSnapshot().Get<ServerActiveTimeSettings>("workTime.activeTime").Source);
    }

    [Fact]
    public async Task PortAuthenticationAndLanguageAreSavedWhereTheServerReadsThemAtItsNextStart()
    {
        using var setup = SetupRunner.Start(new { database = new { provider = "SQLite" } });
        Assert.Null(await setup.ConnectAsync());
        // Binding to port 0 makes the OS pick a free port. Stopping the listener frees it for the
        // server, although another process could take it in between.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var portPage = setup.Open<PortNumber>("portNumber");
        // Waiting for the field's starting value of 0 confirms the page has loaded before the port
        // is typed.
        portPage.WaitForAssertion(() => Assert.Equal("0", portPage.Find("#portNumberInput").GetAttribute("value")), Wait);
        Type(portPage, "#portNumberInput", port.ToString());
        Click(portPage, "OK");
        portPage.WaitForAssertion(() => Assert.Equal("", setup.Location), Wait);

        var authentication = setup.Open<Authentication>("authentication");
        // Windows users is checked at first. Changing the other radio selects ManicTime.
        authentication.WaitForAssertion(() => Assert.True(authentication.Find("#windowsUsers").HasAttribute("checked")), Wait);
        authentication.Find("#manictimeUsers").Change("ManicTime");
        Click(authentication, "OK");
        // This page is checked through the settings file rather than through the location.
        authentication.WaitForAssertion(() => Assert.Equal("ManicTime", (string)setup.SettingsFile.SelectToken("web.authentication.type")), Wait);

        var language = setup.Open<Language>("language");
        language.WaitForAssertion(() => Assert.Contains("English", language.Find("select").TextContent), Wait);
        language.Find("select").Change("en");
        Click(language, "OK");
        language.WaitForAssertion(() => Assert.Equal("", setup.Location), Wait);

        await setup.StopAsync();
        using var server = ServerRunner.StartIn(setup.RootDir);
        // The restarted server listens on the saved port, and its client's base address carries
        // it.
        Assert.Equal(port, server.Client.BaseAddress!.Port);
        var snapshot = server.AppSettings.GetSnapshot();
        Assert.Equal("ManicTime", snapshot.AuthenticationType());
        // The language is read from the global scope.
        Assert.Equal("en", server.AppSettings.GetSnapshotForGlobalScope().GetDisplayLanguage());
    }

    [Fact]
    public async Task HttpsNeedsTheWindowsCertificateStoreAndOkTurnsHttpsOff()
    {
        using var setup = SetupRunner.Start(new { database = new { provider = "SQLite" }, web = new { host = new { protocol = "https" } } });
        Assert.Null(await setup.ConnectAsync());

        var https = setup.Open<Https>("https");
        // Off Windows, the page names the LocalMachine certificate store in an error. On Windows
        // no message is checked.
        if (!OperatingSystem.IsWindows())
            https.WaitForAssertion(() => Assert.Contains("LocalMachine", https.Find("p.text-danger").TextContent), Wait);
        Click(https, "OK");

        https.WaitForAssertion(() => Assert.Equal("", setup.Location), Wait);
        // OK removes the protocol key from the file instead of writing another value.
        Assert.Null(setup.SettingsFile.SelectToken("web.host.protocol"));
    }

    [Fact]
    public async Task TheLicensePageRefusesKeysAndStoresTheTrial()
    {
        using var setup = SetupRunner.Start(new { database = new { provider = "SQLite" } });
        Assert.Null(await setup.ConnectAsync());
        // Resolved from setup's database services, the same ones the page stores the license
        // through.
        var licenseReader = setup.Get<ISetupDatabaseServiceProvider>().GetRequiredService<LicenseReader>();

        var page = setup.Open<SetLicense>("license");
        // Changing the radio to its own value selects the key option. Inside the wait, this also
        // retries until the radio has rendered.
        page.WaitForAssertion(() => page.Find("#license").Change(page.Find("#license").GetAttribute("value")), Wait);
        Type(page, "#name", "Jane Doe");
        // A key that fails validation, so nothing is stored.
        Type(page, "#licenseKey", "ABCD-EFGH-1234");
        Click(page, "OK");
        page.WaitForAssertion(() => Assert.Equal("Invalid license key.", page.Find("p.text-danger").TextContent), Wait);
        Assert.Null(licenseReader.GetCurrent());

        // Selects the trial the same way.
        page.Find("#trial").Change(page.Find("#trial").GetAttribute("value"));
        Click(page, "OK");
        page.WaitForAssertion(() => Assert.Equal("", setup.Location), Wait);
        Assert.Equal(LicenseInput.Trial.Type, licenseReader.GetCurrent().Input.Type);
    }

    [Fact]
    public async Task DeploymentFilesAreMadeForSignedInAdministrators()
    {
        using var server = ServerRunner.Start(new { web = new { authentication = new { type = "ManicTime" } } });
        var services = await server.CreateServicesAsync();
        // The administrator is added through the security service directly, without the setup
        // pages.
        await services.GetRequiredService<Oblatix.ManicTime.Server.Security.SecurityServiceFactory>().Create("ManicTime").AddAdministratorAsync("admin@example.com", "First1pass", CancellationToken.None);
        // Refused without a login. After the login below, the client carries the session to later
        // calls.
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Client.GetAsync("ui-api/setup")).StatusCode);
        await server.PostJsonAsync("ui-api/account/login", new { username = "admin@example.com", password = "First1pass", rememberMe = false });

        // The older endpoint takes form fields and answers with an XML file.
        var legacy = await server.Client.PostAsync("ui-api/setup-obsolete", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["licenseType"] = "trial", ["password"] = "dbpw", ["updatePassword"] = "true", ["checkForNewVersion"] = "true",
            ["trackingScheduleEnabled"] = "true", ["trackingScheduleWeekdays"] = "1", ["trackingScheduleFrom"] = "08:00", ["trackingScheduleTo"] = "17:30",
            ["applicationTracking"] = "only", ["applicationsList"] = "word.exe\nexcel.exe", ["webSiteTracking"] = "all"
        }));
        Assert.Equal("application/xml", legacy.Content.Headers.ContentType!.MediaType);
        var xml = System.Xml.Linq.XDocument.Parse(await legacy.Content.ReadAsStringAsync()).Root!;
        Assert.Equal("trial", xml.Element("License")!.Element("Value")!.Value);
        // The database password never comes back as entered.
        Assert.NotEqual("dbpw", xml.Element("Password")!.Element("Value")!.Value);
        // The weekday value "1" becomes the single day Monday.
        Assert.Equal("Monday", xml.Descendants("DayOfWeek").Single().Value);
        // The newline-separated list becomes one element per process, kept in order.
        Assert.Equal(new[] { "word.exe", "excel.exe" }, xml.Descendants("ProcessWhitelist").Single().Elements().Select(e => e.Value));
        // Reading the stored values back masks the password as "****".
        Assert.Equal("****", (string)(await server.GetJsonAsync<JObject>("ui-api/setup-obsolete")).SelectToken("password.value"));
        // the stored file names no server yet
        var withServer = await server.Client.PostAsync("ui-api/setup-obsolete", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["serverUrl"] = "http://timeserver:8080", ["logOnAs"] = "custom", ["clientUsername"] = @"OFFICE\tracker"
        }));
        Assert.Equal(HttpStatusCode.OK, withServer.StatusCode);

        // The newer endpoint answers with the tracker settings as a JSON attachment.
        var tracker = await server.Client.PostAsync("ui-api/setup", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["serverUrl"] = "http://timeserver:8080", ["clientUsername"] = "admin@example.com"
        }));
        Assert.Equal("attachment; filename=ManicTimeTrackerSettings.json", tracker.Content.Headers.ContentDisposition!.ToString());
        var deployment = JObject.Parse(await tracker.Content.ReadAsStringAsync());
        // The file forbids overriding its values and carries an access token issued for the named
        // client user.
        Assert.Equal("forbid", (string)deployment["_override"]);
        Assert.NotNull((string)deployment.SelectToken("server.accessToken"));
        // The posted server URL is stored and returned on the next read.
        Assert.Equal("http://timeserver:8080", (string)(await server.GetJsonAsync<JObject>("ui-api/setup")).SelectToken("server.url"));
    }

    [Fact]
    public async Task UsersWithoutTheSetupRightMayNotCheckClientAccounts()
    {
        // The first user is listed first, so that user takes the seat and gets the Administrator
        // role. The repeated entry only calls again as the same user. The second user is a plain
        // worker.
        using var team = await TestUsersServer.StartAsync(null, "ann;Ann Admin", "bob;Bob Worker", "ann;Ann Admin");

        // Both setup endpoints answer 403 to the worker. %5C encodes the backslash of the domain
        // account.
        foreach (var setup in new[] { "ui-api/setup", "ui-api/setup-obsolete" })
            Assert.Equal(HttpStatusCode.Forbidden,
                (await team.SendAsync("bob;Bob Worker", HttpMethod.Get, setup + "/checkUser?clientUsername=OFFICE%5Cann&clientPassword=guess")).StatusCode);
    }
}
