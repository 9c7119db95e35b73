/*
 * Builds the summary card for the language setting. Its title, description and change-button label
 * come from the English translation, and its value is the long name of the stored display
 * language.
 */
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.General;
using Oblatix.ManicTime.Server.Setup.DatabaseConnectionHandling;
using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.AspNetCore.Components;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using System.Threading;

namespace Oblatix.ManicTime.Server.Setup.Pages.ConfigPages.Language
{
    public class LanguageConfigSummary : IConfigSummary
    {
        private readonly TranslationService _translationService;
        private readonly LanguagesEnumerator _languagesEnumerator;
        private readonly ISetupDatabaseServiceProvider _setupDatabaseServiceProvider;
        
        public LanguageConfigSummary( TranslationService translationService,
            LanguagesEnumerator languagesEnumerator,
            ISetupDatabaseServiceProvider setupDatabaseServiceProvider)
        {
            _translationService = translationService;
            this._languagesEnumerator = languagesEnumerator;
            _setupDatabaseServiceProvider = setupDatabaseServiceProvider;
        }

        /// <summary>
        /// GlobalAppSettings is resolved from the setup database provider on every call instead of
        /// being held in a field.
        /// </summary>
        public async Task<ConfigSummaryViewModel> GetViewModelAsync(CancellationToken cancellationToken)
        {
            var translation = await _translationService.GetTranslationWithoutInvoice("en", cancellationToken);
                
            // The value shown is the LongName of the language whose ShortName matches the stored
            // display language. It is null when none matches, and SingleOrDefault throws if more
            // than one does. The action opens the language page, and the final false is passed on
            // unchanged.
            return new ConfigSummaryViewModel(translation.Mapper.GetValueOrDefault("setup.languageTitle")!,
                _languagesEnumerator.GetAllLanguages().SingleOrDefault(l => l.ShortName == _setupDatabaseServiceProvider.GetRequiredService<GlobalAppSettings>().GetSnapshot().GetDisplayLanguage())?.LongName,
                translation.Mapper.GetValueOrDefault("setup.languageDescription")!,
                (n) => n.NavigateTo(Urls.Language()),
                translation.Mapper.GetValueOrDefault("change")!,
                false);
        }
    }
}
