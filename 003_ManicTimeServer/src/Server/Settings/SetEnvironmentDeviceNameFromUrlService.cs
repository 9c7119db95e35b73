/*
 * Startup service that keeps the environment device name in line with the server URL. StartAsync
 * launches the update without awaiting it and reports success at once. The update derives an
 * upper-case name from the URL and writes it at global scope only when it is non-empty and differs
 * from the stored name. StopAsync does nothing.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.StartupServices;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Settings;

public class SetEnvironmentDeviceNameFromUrlService : IStartupService
{
    private readonly GlobalAppSettings _globalAppSettings;

    public SetEnvironmentDeviceNameFromUrlService(GlobalAppSettings globalAppSettings)
    {
        _globalAppSettings = globalAppSettings;
    }

    public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        UpdateEnvironmentDeviceName(cancellationToken).Forget();

        return Task.FromResult(StartupServiceStartResult.Success);
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.FromResult(true);
    }

    private async Task UpdateEnvironmentDeviceName(CancellationToken cancellationToken)
    {
        var settingsSnapshot = _globalAppSettings.GetSnapshot();
        var serverUrl = settingsSnapshot.GetActualServerUrl();
        var deviceName = MigrateFromLegacyToGlobalAppSettingsExtensions.GetDeviceNameFromUrl(serverUrl)?.ToUpperInvariant();
        // The comparison is exact, so a stored name that differs only by case is rewritten in
        // upper case.
        if (string.IsNullOrEmpty(deviceName) || deviceName == settingsSnapshot.GetEnvironmentDeviceName())
            return;

        using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
        updater.SetEnvironmentDeviceName(deviceName);

        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
