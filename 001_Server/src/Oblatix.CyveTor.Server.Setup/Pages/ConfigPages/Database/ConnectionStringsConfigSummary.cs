/*
 * Builds the database summary for the setup pages: it loads English translations, reads the
 * configured database provider from the settings snapshot, and returns a view model whose action
 * navigates to the connection strings page.
 */
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.AspNetCore.Components;

namespace Oblatix.ManicTime.Server.Setup.Pages.ConfigPages.Database;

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
        // Labels are always fetched for the "en" language here.
        var translation = await _translationService.GetTranslationWithoutInvoice("en", cancellationToken);

        var snapshot = _settingsFileUpdater.GetSnapshot();
        // A missing provider setting counts as SQLite, so a settings file without one shows
        // SQLite.
        var provider = snapshot.Get<string>("database.provider") ?? "SQLite";
        
        // Only SQLite gets the description text; any other provider gets an empty string.
        return new ConfigSummaryViewModel(
            translation.Mapper.GetValueOrDefault("setup.databaseTitle"),
            provider,
            provider == "SQLite" ? translation.Mapper.GetValueOrDefault("setup.databaseDescription") : "",
            nm => nm.NavigateTo(Urls.ConnectionStrings()),
            translation.Mapper.GetValueOrDefault("change"), false
        );
    }
}
