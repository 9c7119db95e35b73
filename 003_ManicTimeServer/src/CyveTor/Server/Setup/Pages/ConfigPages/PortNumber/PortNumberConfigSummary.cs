/*
 * Builds the setup summary card for the web port from an English title, description and button
 * label, plus the port currently saved in a settings snapshot, with an action that navigates to
 * the port page.
 */
using Oblatix.ManicTime.Server.TranslationServices;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.AspNetCore.Components;
using System.Threading;

namespace Oblatix.ManicTime.Server.Setup.Pages.ConfigPages.PortNumber
{
    public class PortNumberConfigSummary : IConfigSummary
    {
        private readonly TranslationService _translationService;
        private readonly SettingsFileUpdater _settingsFileUpdater;
        
        public PortNumberConfigSummary(TranslationService translationService,
            SettingsFileUpdater settingsFileUpdater)
        {
            _translationService = translationService;
            _settingsFileUpdater = settingsFileUpdater;
        }
        
        public async Task<ConfigSummaryViewModel> GetViewModelAsync(CancellationToken cancellationToken)
        {
            var translation = await _translationService.GetTranslationWithoutInvoice("en", cancellationToken);
            
            // The port is read from a fresh settings snapshot on each call; if
            // "web.host.portNumber" is absent or null, "8080" is shown instead. The ! operators
            // only silence nullable warnings and do not guarantee that a translation exists.
            return new ConfigSummaryViewModel(translation.Mapper.GetValueOrDefault("setup.portTitle")!,
                _settingsFileUpdater.GetSnapshot().Get<string>("web.host.portNumber") ?? "8080",
                translation.Mapper.GetValueOrDefault("setup.portDescription")!,
                (n) => n.NavigateTo(Urls.PortNumber()),
                translation.Mapper.GetValueOrDefault("change")!,
                false);
        }
    }
}
