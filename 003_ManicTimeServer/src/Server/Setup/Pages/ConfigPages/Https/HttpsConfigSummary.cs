/*
 * Builds the setup summary entry for HTTPS. It shows "yes" only when web.host.protocol is exactly
 * "https" and "no" otherwise, including when the setting is missing. The entry's button navigates
 * to the Https page.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.AspNetCore.Components;

namespace Oblatix.ManicTime.Server.Setup.Pages.ConfigPages.Https;

public class HttpsConfigSummary : IConfigSummary
{
    private readonly SettingsFileUpdater _settingsFileUpdater;
    private readonly TranslationService _translationService;

    public HttpsConfigSummary(
        SettingsFileUpdater settingsFileUpdater,
        TranslationService translationService)
    {
        _settingsFileUpdater = settingsFileUpdater;
        _translationService = translationService;
    }

    public async Task<ConfigSummaryViewModel> GetViewModelAsync(CancellationToken cancellationToken)
    {
        // The translation is fixed to English, and the cancellation token is passed only to this
        // call.
        var translation = await _translationService.GetTranslationWithoutInvoice("en", cancellationToken);

        return new ConfigSummaryViewModel(
            "HTTPS",
            (_settingsFileUpdater.GetSnapshot().Get<string>("web.host.protocol") ?? "http") == "https" ?
                translation.Mapper.GetValueOrDefault("yes") :
                translation.Mapper.GetValueOrDefault("no"),
            translation.Mapper.GetValueOrDefault("setup.httpsDescription"),
            navigationManager => { navigationManager.NavigateTo(Urls.Https()); },
            translation.Mapper.GetValueOrDefault("setup.httpsButtonText")
        );
    }
}
