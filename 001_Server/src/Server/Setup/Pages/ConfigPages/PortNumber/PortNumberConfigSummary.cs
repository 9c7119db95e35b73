/*
 * Builds the setup summary card for the port. It holds English title and description text, the
 * stored web.host.portNumber value (or "8080" when the setting is missing), and a change button
 * that navigates to the port page.
 */
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Setup.Pages.ConfigPages.PortNumber;

/// <summary>
/// Config summary for the port number.
/// </summary>
public class PortNumberConfigSummary : IConfigSummary
{
    private readonly TranslationService _translationService;
    private readonly SettingsFileUpdater _settingsFileUpdater;

    public PortNumberConfigSummary(TranslationService translationService, SettingsFileUpdater settingsFileUpdater)
    {
        _translationService = translationService;
        _settingsFileUpdater = settingsFileUpdater;
    }

    /// <summary>
    /// Get view model.
    /// </summary>
    /// <param name="cancellationToken"></param>
    public async Task<ConfigSummaryViewModel> GetViewModelAsync(CancellationToken cancellationToken)
    {
        var translation = await _translationService.GetTranslationWithoutInvoice("en", cancellationToken);

        // The fallback matches the default the port page shows, so the summary and the page agree
        // when nothing is stored.
        return new ConfigSummaryViewModel(
            translation.Mapper.GetValueOrDefault("setup.portTitle"),
            _settingsFileUpdater.GetSnapshot().Get<string>("web.host.portNumber") ?? "8080",
            translation.Mapper.GetValueOrDefault("setup.portDescription"),
            (nm) => nm.NavigateTo(Urls.PortNumber()),
            translation.Mapper.GetValueOrDefault("change")
        );
    }
}
