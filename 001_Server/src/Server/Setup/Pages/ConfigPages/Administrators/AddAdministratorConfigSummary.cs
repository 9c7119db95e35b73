/*
 * Supplies the setup summary card for administrators. It counts the administrators
 * SetupAdministrationService returns and loads the English translation. It then builds a view
 * model whose value is that count and whose action navigates to the add-administrator page. Its
 * final flag is true only when no administrator exists.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Setup.Pages.Services;
using Oblatix.ManicTime.Server.TranslationServices;

namespace Oblatix.ManicTime.Server.Setup.Pages.ConfigPages.Administrators;

public class AddAdministratorConfigSummary : IConfigSummary
{
    private readonly TranslationService _translationService;
    private readonly SetupAdministrationService _setupAdministrationService;

    public AddAdministratorConfigSummary(TranslationService translationService,
        SetupAdministrationService setupAdministrationService)
    {
        _translationService = translationService;
        _setupAdministrationService = setupAdministrationService;
    }

    public async Task<ConfigSummaryViewModel> GetViewModelAsync(CancellationToken cancellationToken)
    {
        // Counts only administrators whose user type matches the current authentication mode, so
        // switching modes can change this number to zero.
        var administratorsCount = (await _setupAdministrationService.GetAdministratorsAsync(cancellationToken)
            .ConfigureAwait(false)).Length;
        var translation = await _translationService.GetTranslationWithoutInvoice("en", cancellationToken);

        return new ConfigSummaryViewModel(translation.Mapper.GetValueOrDefault("setup.adminTitle"),
            administratorsCount.ToString(), string.Empty, nm => nm.NavigateTo(Urls.AddAdministrator("")),
            translation.Mapper.GetValueOrDefault("setup.addAdminTitle"), administratorsCount < 1);
    }
}
