/*
 * Builds the summary entry for the authentication setting on the setup overview. It loads the
 * English translation and picks the Windows or server-users label from the current settings
 * snapshot. It also supplies a caption and a callback that opens the authentication page.
 */
using Oblatix.ManicTime.Server.Setup.DatabaseHandling;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Setup.Pages.ConfigPages.Authentication;

public class AuthenticationTypeConfigSummary : IConfigSummary
{
    private readonly SettingsFileUpdater _settingsFileUpdater;
    private readonly TranslationService _translationService;

    public AuthenticationTypeConfigSummary(
        SettingsFileUpdater settingsFileUpdater,
        TranslationService translationService)
    {
        _settingsFileUpdater = settingsFileUpdater;
        _translationService = translationService;
    }

    public async Task<ConfigSummaryViewModel> GetViewModelAsync(CancellationToken cancellationToken)
    {
#pragma warning disable SA1011
        var translation = await _translationService.GetTranslationWithoutInvoice("en", cancellationToken);
#pragma warning restore SA1011
        return new ConfigSummaryViewModel(
            translation!.Mapper.GetValueOrDefault("setup.authTitle"),
            _settingsFileUpdater.GetSnapshot().IsWindowsAuthentication()
                ? translation.Mapper.GetValueOrDefault("setup.windowsUsers")
                : translation.Mapper.GetValueOrDefault("setup.manicTimeServerUsers"),
            translation.Mapper.GetValueOrDefault("setup.authDescription"), 
            navigationManager => { navigationManager.NavigateTo(Urls.Authentication()); }, 
            translation.Mapper.GetValueOrDefault("change"));
    }
}
