/*
 * Stores a client license key in the global client settings. Custom regenerated keys are first
 * checked against the server version service. The key is then serialized into a licensing DTO,
 * validated, and written under the DTO's type name into the Global section of the client settings
 * before the change is committed. Both checks run before the global settings updater is opened, so
 * a rejected key never reaches the settings.
 */
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Helpers;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Licensing;

namespace Oblatix.ManicTime.Server.ClientSettings.Licensing;

internal class ClientSettingsLicenseActivator
{
    private readonly GlobalAppSettings globalAppSettings;

    private readonly IServerVersionService serverVersionService;

    public ClientSettingsLicenseActivator(GlobalAppSettings globalAppSettings, IServerVersionService serverVersionService)
    {
        this.globalAppSettings = globalAppSettings;
        this.serverVersionService = serverVersionService;
    }

    public async Task SetLicenseAsync(LicensingKeyJsonDto licensingKeyDto, CancellationToken cancellationToken = default)
    {
        // Only custom regenerated keys need a resolvable version; a null version aborts with
        // InvalidOperationException before anything is written.
        if (licensingKeyDto.LicensingKeyOption == LicensingKeyOption.CustomRegenerated)
        {
            var version = this.serverVersionService.GetVersion(licensingKeyDto.LicenseKey, licensingKeyDto.LicenseTypeId);
            if (version == null)
                throw new InvalidOperationException("Invalid license type");
        }

        var clientSettingsLicensingDto = new ClientSettingsLicensingDto { License = licensingKeyDto.Serialize() };
        DtoValidator.Validate(clientSettingsLicensingDto);

        using var globalAppSettingsUpdater = await this.globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
        var clientSettings = globalAppSettingsUpdater.GetClientSettings();
        // The record is copied with only Global replaced, so the other client settings members are
        // carried over unchanged.
        globalAppSettingsUpdater.SetClientSettings(clientSettings with
        {
            Global = new DynamicSettings(clientSettings.Global)
                .Update(nameof(ClientSettingsLicensingDto), clientSettingsLicensingDto)
                .Serialize()
        });

        await globalAppSettingsUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
