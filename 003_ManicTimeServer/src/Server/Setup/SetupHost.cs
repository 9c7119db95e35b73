using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Server.Setup;

/// <summary>
/// Runs the setup app (Blazor Server) on a free port of this machine until the user leaves it through /exit or
/// presses Ctrl+C.
/// </summary>
public static class SetupHost
{
    private static CancellationTokenSource _exitSource;

    public static bool Start(ServerStartupArguments startupArguments, GlobalAppSettings appSettings)
    {
        ApplicationLog.Initialize(appSettings.GetSnapshot().LogsDir());
        using var exitSource = _exitSource = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            Exit();
        };

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.ClearProviders().AddProvider(new ApplicationLogLoggerProvider(appSettings));
        builder.WebHost.UseUrls(appSettings.GetSnapshot().Get<string>("setup.url") ?? "http://127.0.0.1:0");
        builder.Services.AddSingleton(appSettings);
        builder.Services.AddSingleton(startupArguments);
        builder.Services.AddRazorComponents().AddInteractiveServerComponents();

        var app = builder.Build();
        app.UseStaticFiles();
        app.UseAntiforgery();
        app.MapRazorComponents<App>().AddInteractiveServerRenderMode();

        try
        {
            app.Start();
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError(ex);
            ConsoleWriter.Error("Setup did not start: " + ex.Message);
            return false;
        }

        var url = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
        ConsoleWriter.Info("ManicTime Server Setup: " + url);
        ConsoleWriter.Info("Open it in a browser; press Ctrl+C to stop.");

        exitSource.Token.WaitHandle.WaitOne();
        app.StopAsync().GetAwaiter().GetResult();
        ConsoleWriter.Info("ManicTime Server Setup stopped.");
        return true;
    }

    /// <summary>Ends setup: Start returns.</summary>
    public static void Exit()
    {
        try
        {
            _exitSource?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }
}
