/*
 * Builds the setup summary entry for running the server as a Windows service. An installed service
 * is detected by looking for one named "ManicTime Server". The status text, button label and
 * action all depend on that lookup: when no such service exists, the action installs it; otherwise
 * it uninstalls it. If WindowsServiceHelper reports failure, a UserDisplayException is thrown
 * carrying the translation key for the error.
 */
using System;
using System.Linq;
using System.Runtime.Versioning;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Host.WindowsService;
using Oblatix.ManicTime.Server.Setup.ErrorMessageHandling;
using Oblatix.ManicTime.Server.TranslationServices;

namespace Oblatix.ManicTime.Server.Setup.Pages.ConfigPages.InstallAsService;

/// <summary>
/// ServiceController is available only on Windows.
/// </summary>
[SupportedOSPlatform("windows")]
public class InstallAsServiceConfigSummary : IConfigSummary
{
    private readonly TranslationService _translationService;

    public InstallAsServiceConfigSummary(TranslationService translationService)
    {
        _translationService = translationService;
    }

    public async Task<ConfigSummaryViewModel> GetViewModelAsync(CancellationToken cancellationToken)
    {
        // GetServices lists every installed service, and the name comparison is exact and
        // case-sensitive.
        var service = ServiceController.GetServices().FirstOrDefault(a => a.ServiceName == "ManicTime Server");

        var translation = await _translationService.GetTranslationWithoutInvoice("en", cancellationToken);

        return new ConfigSummaryViewModel(
            translation.Mapper.GetValueOrDefault("setup.installedAsServiceTitle"),
            service == null ? translation.Mapper.GetValueOrDefault("no") : translation.Mapper.GetValueOrDefault("yes"),
            translation.Mapper.GetValueOrDefault("setup.installedAsServiceDescription"),
            service == null
                ? _ =>
                {
                    Install();
                }
                : _ =>
                {
                    Uninstall();
                },
            service == null ? translation.Mapper.GetValueOrDefault("setup.installAsServiceButtonText") : translation.Mapper.GetValueOrDefault("setup.uninstallAsServiceButtonText"),
            service == null);
    }

    private static void Install()
    {
        // A false result is turned into an exception that the caller can show to the user.
        var success = WindowsServiceHelper.Install();

        if (!success)
            throw new UserDisplayException("setup.errorInstallingService");
    }

    private static void Uninstall()
    {
        var success = WindowsServiceHelper.Uninstall();

        if (!success)
            throw new UserDisplayException("setup.errorUninstallingService");
    }
}
