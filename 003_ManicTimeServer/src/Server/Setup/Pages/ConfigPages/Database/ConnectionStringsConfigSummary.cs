/*
 * Builds the database entry of the setup configuration summary. It reads the configured provider
 * from a settings snapshot, defaulting to SQLite, and returns a view model with a translated title
 * and button text plus an action that navigates to the connection-strings page.
 */
using Oblatix.ManicTime.Server.Setup.Pages.ConfigPages;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Shared.AppSettings;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Setup.Pages.ConfigPages.Database
{
    public class ConnectionStringsConfigSummary : IConfigSummary
    {
        private readonly TranslationService _translationService;
        private readonly SettingsFileUpdater _settingsFileUpdater;
        public ConnectionStringsConfigSummary(TranslationService translationService, SettingsFileUpdater settingsFileUpdater)
        {
            _translationService = translationService;
            _settingsFileUpdater = settingsFileUpdater;
        }
        public async Task<ConfigSummaryViewModel> GetViewModelAsync(CancellationToken cancellationToken)
        {
            // Translations are always requested in English, the same as on the connection-strings
            // page.
            var translation = await _translationService.GetTranslationWithoutInvoice("en", cancellationToken);
            var settings = _settingsFileUpdater.GetSnapshot();
            var dbProvider = settings.Get<string>("database.provider") ?? "SQLite";
            // The provider name is shown as the value. The translated database description is
            // included only when the provider is SQLite; any other provider, for example one set
            // explicitly in the settings file, gets an empty string.
            return new ConfigSummaryViewModel(
                translation.Mapper.GetValueOrDefault("setup.databaseTitle"),
                dbProvider,
                dbProvider != "SQLite" ? "" : translation.Mapper.GetValueOrDefault("setup.databaseDescription"),
                x => x.NavigateTo(Urls.ConnectionStrings("")),
                translation.Mapper.GetValueOrDefault("change"),
                false
            );
        }
    }
}
