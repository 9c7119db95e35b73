using CyveTor.Server.Shell;
using ManicTimeServer;
using Newtonsoft.Json;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.Setup;
using Oblatix.ManicTime.Server.Setup.DatabaseConnectionHandling;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.SystemInformation;
using Server.Shell;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ManicTimeServer.Tests;

/// <summary>
/// The server in this process, joined as Program joins it: code defaults, the settings file of a temporary
/// settings folder (data folder beside it, a free port), then WebHostController.
/// </summary>
public sealed class ServerRunner : IDisposable
{
    private readonly string[] _args;
    private WebHostController _controller;

    private ServerRunner(string rootDir, string[] args)
    {
        RootDir = rootDir;
        _args = args;
    }

    public string RootDir { get; }

    public GlobalAppSettings AppSettings { get; private set; }

    public HttpClient Client { get; private set; }

    public bool Started { get; private set; }

    /// <summary>The running server's services (those of <see cref="CreateServicesAsync"/> have no web host).</summary>
    public IServiceProvider Services => (IServiceProvider)typeof(WebHostController).GetField("_serviceProvider", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(_controller);

    /// <summary>
    /// Each call makes a fresh temporary settings folder; StartIn reuses an existing one.
    /// </summary>
    public static ServerRunner Start(object settings = null, params string[] args) => StartIn(CreateSettingsDir(settings), args);

    /// <summary>The server of a settings folder that <see cref="CreateSettingsDir"/> made.</summary>
    public static ServerRunner StartIn(string rootDir, params string[] args)
    {
        var runner = new ServerRunner(rootDir, args);
        runner.Run();
        return runner;
    }

    /// <summary>A temporary settings folder whose settings file names a data folder beside it and a free port (and asks no vendor for versions).</summary>
    public static string CreateSettingsDir(object settings = null)
    {
        var rootDir = Directory.CreateTempSubdirectory("mts-").FullName;
        // Data sits under rootDir/Data, so deleting rootDir deletes the databases too. The
        // caller's settings are merged into these.
        var fileSettings = new DynamicSettings(new { paths = new { dataDir = Path.Combine(rootDir, "Data") }, web = new { host = new { portNumber = 0 } }, automaticVersionCheck = new { enabled = false } });
        File.WriteAllText(Path.Combine(rootDir, "ManicTimeServerSettings.json"), fileSettings.Merge(new DynamicSettings(settings)).ToJson());
        return rootDir;
    }

    /// <summary>The settings of a settings folder, layered as Program layers them.</summary>
    public static GlobalAppSettings CreateAppSettings(string rootDir, string[] args)
    {
        // These are process-wide, so only one settings folder is current at a time.
        MainAssembly.Current = typeof(Program).Assembly;
        Paths.ApplicationSettingsDir = rootDir;
        var appSettings = new GlobalAppSettings();
        // Code defaults come first and the file after, so the file's values show over them.
        appSettings.AddReadOnlySource(new MemorySettingsSource(new DynamicSettings(new ServerDefaultSettings().GetDefaults())));
        appSettings.AddReadOnlySource(new FileSettingsSource(Paths.GetAbsolutePath("ManicTimeServerSettings.json")));
        SystemInfo.Current = new DotnetCoreSystemInfo(DateTimeOffset.Now, args, ApplicationName: "ManicTimeServer");
        appSettings.SetServerDefaults();
        return appSettings;
    }

    /// <summary>Stops the server and starts it again on the same settings and data.</summary>
    public void Restart()
    {
        Stop();
        Run();
    }

    private void Run()
    {
        var rootDir = RootDir;
        var args = _args;
        // Settings are rebuilt from the file on every run, so a restart sees whatever setup or a
        // test wrote to it.
        var appSettings = CreateAppSettings(rootDir, args);

        var startupArguments = new ServerStartupArguments(args);
        var controller = new WebHostController(appSettings, () => TimeSpan.Zero);
        var url = controller.Initialize<ServerStartup>(startupArguments, new[] { MainAssembly.Current }, new[] { Path.Combine(rootDir, "ManicTimeServerSettings.json") }, true);
        AppSettings = appSettings;
        _controller = controller;
        Client = new HttpClient { BaseAddress = new Uri(url) };
        // Started holds what Start returned; this method does not check it.
        Started = controller.Start(CancellationToken.None);
    }

    /// <summary>The server's services over its settings and databases, as setup reaches them.</summary>
    public async Task<IServiceProvider> CreateServicesAsync()
    {
        // This is a second provider, apart from the running web host; the initializer itself is
        // returned as the provider.
        var initializer = new SetupDatabaseServiceProviderInitializer(new DatabaseServiceProviderFactory(AppSettings, new ServerStartupArguments(_args)));
        await initializer.InitializeAsync(CancellationToken.None);
        return initializer;
    }

    public async Task<HttpResponseMessage> PostJsonAsync(string path, object body)
    {
        return await Client.PostAsync(path, new StringContent(JsonConvert.SerializeObject(body), System.Text.Encoding.UTF8, "application/json"));
    }

    public async Task<T> GetJsonAsync<T>(string path)
    {
        var response = await Client.GetAsync(path);
        // Any non-success status throws here rather than reaching deserialization.
        response.EnsureSuccessStatusCode();
        return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
    }

    private void Stop()
    {
        _controller.Stop();
        _controller.Shutdown();
        Client.Dispose();
    }

    public void Dispose()
    {
        Stop();
        // A file still held open can make the delete fail; the folder is then left behind rather
        // than failing the test.
        try
        {
            Directory.Delete(RootDir, true);
        }
        catch (IOException)
        {
        }
    }
}
