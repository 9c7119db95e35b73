using Autofac.Extensions.DependencyInjection;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Setup;
using Oblatix.ManicTime.Server.Setup.DatabaseConnectionHandling;
using Oblatix.ManicTime.Server.Setup.DatabaseHandling;

namespace ManicTimeServer.Tests;

/// <summary>
/// The setup app's pages rendered with the services SetupHost gives them, over a temporary settings folder as
/// <see cref="ServerRunner"/> makes it; JavaScript calls answer their defaults.
/// </summary>
public sealed class SetupRunner : IDisposable
{
    private SetupRunner(string rootDir)
    {
        RootDir = rootDir;
    }

    public string RootDir { get; }

    public BunitContext Context { get; } = new();

    public static SetupRunner Start(object settings = null)
    {
        // The settings folder is made as ServerRunner makes it, so ServerRunner.StartIn can later
        // start a server on it.
        var runner = new SetupRunner(ServerRunner.CreateSettingsDir(settings));
        // Settings are built as for a start with -setup.
        var appSettings = ServerRunner.CreateAppSettings(runner.RootDir, new[] { "-setup" });
        runner.Context.JSInterop.Mode = JSRuntimeMode.Loose;
        // Autofac's factory is used so that SetupHost.Register receives its container builder.
        runner.Context.Services.UseServiceProviderFactory(new AutofacServiceProviderFactory(),
            builder => SetupHost.Register(builder, appSettings, new ServerStartupArguments(new[] { "-setup" })));
        return runner;
    }

    public T Get<T>() => Context.Services.GetRequiredService<T>();

    /// <summary>Goes to a page, as a link of setup does, and renders it.</summary>
    public IRenderedComponent<T> Open<T>(string url) where T : IComponent
    {
        // Navigating first lets the rendered page read the address, query included (for example
        // newDb=true).
        Get<NavigationManager>().NavigateTo(url);
        return Context.Render<T>();
    }

    /// <summary>What the setup's frame does first: connects to the configured databases, or names the page to go to.</summary>
    public Task<string> ConnectAsync() => Get<DatabaseConnectionHandler>().ConnectOrGetNavigationUrlAsync();

    /// <summary>The page the last navigation went to, relative to the setup's address.</summary>
    public string Location => Get<NavigationManager>().ToBaseRelativePath(Get<NavigationManager>().Uri);

    public JObject SettingsFile => JObject.Parse(File.ReadAllText(Path.Combine(RootDir, "ManicTimeServerSettings.json")));

    /// <summary>Lets the databases go, as leaving setup does.</summary>
    public Task StopAsync() => Get<ISetupDatabaseServiceProviderInitializer>().UninitializeAsync(CancellationToken.None);

    public void Dispose()
    {
        // The databases are let go before the folder is deleted. A delete that still fails with
        // IOException leaves the folder behind.
        StopAsync().GetAwaiter().GetResult();
        Context.Dispose();
        try
        {
            Directory.Delete(RootDir, true);
        }
        catch (IOException)
        {
        }
    }
}
