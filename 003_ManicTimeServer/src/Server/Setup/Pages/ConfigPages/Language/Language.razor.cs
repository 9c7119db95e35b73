/*
 * Setup page for choosing the display language. Initialization loads the English translation and
 * the list of languages. When the setup database provider is initialized it also loads the stored
 * language; otherwise the choice starts as "en". SetLanguage tracks the dropdown selection, and
 * GetSelectedLanguageHtml renders each option with the current one marked. OnOK saves the choice
 * to the global app settings and returns to the index page.
 */
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Server.Setup.DatabaseConnectionHandling;
using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.General;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.General.Models;
using Microsoft.Extensions.DependencyInjection;
using System.Threading;

namespace Oblatix.ManicTime.Server.Setup.Pages.ConfigPages.Language
{
    public partial class Language : ComponentBase
    {
        // Translation
        public Translation? Translation;
        
        // Injected Services
        [Inject] public NavigationManager NavigationManager { get; set; } = null!;
        [Inject] public ISetupDatabaseServiceProvider SetupDatabaseServiceProvider { get; set; } = null!;
        [Inject] public ILogger<Language> Logger { get; set; } = null!;
        [Inject] public LanguagesEnumerator LanguagesEnumerator { get; set; } = null!;
        [Inject] public TranslationService TranslationService { get; set; } = null!;
        
        // Variables
        public bool IsLoading = false;
        public LanguageModel[] Languages = Array.Empty<LanguageModel>();
        private string _language = "en";

    
        protected override async Task OnInitializedAsync()
        {
            IsLoading = true;
            
            // Renders once so the loading state shows while the translation and the language list
            // are fetched.
            await InvokeAsync(StateHasChanged);
                   
            try
            {   
                this.Translation = await TranslationService.GetTranslationWithoutInvoice("en", CancellationToken.None);
                
                // Get the stored language name if the database is initialize
                if (SetupDatabaseServiceProvider.IsInitialized)
                {
                    _language = SetupDatabaseServiceProvider.GetRequiredService<GlobalAppSettings>().GetSnapshot().GetDisplayLanguage();
                }
                
                this.Languages = LanguagesEnumerator.GetAllLanguages();
                
                await base.OnInitializedAsync();
            }
            catch (Exception e)
            {
                // Failures are only logged, and the page keeps whatever defaults were loaded
                // before the error.
                Logger.LogError(e, e.Message);
            }
            finally
            {
                IsLoading = false;
            }
        }
        
        private string GetSelectedLanguageHtml(LanguageModel l)
        {
            // For a language with ShortName "de" while _language is "de", this yields an option
            // with value "de" and the selected attribute, with LongName as its text.
            return "<option value=\"" + l.ShortName + "\"" + (l.ShortName == _language ? " selected" : "") + ">" + l.LongName + "</option>";
        }

        private void SetLanguage(ChangeEventArgs? a)
        {
            // A value whose ToString returns null becomes an empty string, which matches no
            // option.
            if (a?.Value != null) _language = a.Value.ToString() ?? string.Empty;
        }

        public async Task OnOK()
        {
            IsLoading = true;
            await InvokeAsync(StateHasChanged);
            try
            {
                // Without an initialized provider nothing is saved, but the page still navigates
                // to the index.
                if (SetupDatabaseServiceProvider.IsInitialized)
                {
                    using (var updater = await SetupDatabaseServiceProvider.GetRequiredService<GlobalAppSettings>()
                                     .GetUpdaterAsync().ConfigureAwait(false))
                    {
                        updater.SetDisplayLanguage(_language);
                        await updater.CommitAsync().ConfigureAwait(false);
                    }
                }

                // On success IsLoading stays true because the page is being left; only the catch
                // block resets it.
                NavigationManager.NavigateTo(Urls.Index());
            }
            catch (Exception e)
            {
                Logger.LogError(e, e.Message);
                IsLoading = false;
            }
        }
    }
}
