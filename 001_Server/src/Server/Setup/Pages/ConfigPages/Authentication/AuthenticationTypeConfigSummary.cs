/*
 * Builds the summary entry for the authentication setting. It gives a title, a label for the
 * current type, a description, an action that navigates to the authentication page, and a "change"
 * caption. All text comes from the English translation.
 */
using Oblatix.ManicTime.Server.Setup.DatabaseHandling;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Setup.Pages.ConfigPages.Authentication;

public class AuthenticationTypeConfigSummary : IConfigSummary
{
    private readonly SettingsFileUpdater _settingsFileUpdater;
    private readonly TranslationService _translationService;

    public AuthenticationTypeConfigSummary(SettingsFileUpdater settingsFileUpdater, TranslationService translationService)
    {
        _settingsFileUpdater = settingsFileUpdater;
        _translationService = translationService;
    }

    public async Task<ConfigSummaryViewModel> GetViewModelAsync(CancellationToken cancellationToken)
    {
        var trans = await _translationService.GetTranslationWithoutInvoice("en", cancellationToken);
        // The label depends on IsWindowsAuthentication on a fresh settings snapshot, so it
        // reflects the last committed choice.
        return new(
            trans.Mapper.GetValueOrDefault("setup.authTitle"),
            _settingsFileUpdater.GetSnapshot().IsWindowsAuthentication()
                ? trans.Mapper.GetValueOrDefault("setup.windowsUsers")
                : trans.Mapper.GetValueOrDefault("setup.manicTimeServerUsers"),
            trans.Mapper.GetValueOrDefault("setup.authDescription"),
            nm => nm.NavigateTo(Urls.Authentication("")),
            trans.Mapper.GetValueOrDefault("change")
        );
    }
}
