/*
 * Builds the HTTPS row of the setup configuration summary. It reads the host protocol from the
 * current settings snapshot, labels the row with English translations, and offers a button that
 * navigates to the HTTPS configuration page. CertificateOption pairs a display title with a
 * certificate.
 */
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Shared.AppSettings;
using System.Security.Cryptography.X509Certificates;

namespace Oblatix.ManicTime.Server.Setup.Pages.ConfigPages.Https;

/// <summary>
/// Both properties default to null!, so whoever creates an instance must assign them before they
/// are read.
/// </summary>
public class CertificateOption
{
    public string Title { get; set; } = null!;
    public X509Certificate2 Certificate { get; set; } = null!;
}

public class HttpsConfigSummary : IConfigSummary
{
    private readonly TranslationService _translationService;
    private readonly SettingsFileUpdater _settingsFileUpdater;

    public HttpsConfigSummary(SettingsFileUpdater settingsFileUpdater, TranslationService translationService)
    {
        _settingsFileUpdater = settingsFileUpdater;
        _translationService = translationService;
    }

    public async Task<ConfigSummaryViewModel> GetViewModelAsync(CancellationToken cancellationToken)
    {
        // Labels always come from the "en" translation set.
        var translation = await _translationService.GetTranslationWithoutInvoice("en", cancellationToken);
        
        return new ConfigSummaryViewModel(
            "HTTPS",
            (_settingsFileUpdater.GetSnapshot().Get<string>("web.host.protocol")
                            ?? "http") == "https"
                ? translation.Mapper.GetValueOrDefault("yes")
                : translation.Mapper.GetValueOrDefault("no"),
            translation.Mapper.GetValueOrDefault("setup.httpsDescription"),
            nm =>
            {
                nm.NavigateTo(Urls.Https());
            },
            translation.Mapper.GetValueOrDefault("setup.httpsButtonText"),
            false);
    }
}
