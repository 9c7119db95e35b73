/*
 * Blazor setup page component that reads the core and reporting database connection strings and
 * the provider from a settings snapshot, then lets the user edit the two strings. On OK it passes
 * the edited values to the connection handler, together with a callback that writes them to the
 * settings file. The handler returns a URL, and the page follows it only once the setup database
 * service reports that it is initialized.
 */
using Oblatix.ManicTime.Server.Setup.DatabaseHandling;
using Oblatix.ManicTime.Server.Setup.DatabaseConnectionHandling;
using Oblatix.ManicTime.Server.Setup.ErrorMessageHandling;
using Oblatix.ManicTime.Server.Setup.Pages.Layouts;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Setup.Pages.ConfigPages.Database
{
    public partial class ConnectionStrings : ComponentBase
    {
        [Inject]
        public NavigationManager NavigationManager { get; set; }

        [Inject]
        public ILogger<ConnectionStrings> Logger { get; set; }

        [Inject]
        public TranslationService TranslationService { get; set; }

        [Inject]
        public SettingsFileUpdater SettingsFileUpdater { get; set; }

        [Inject]
        public DatabaseConnectionHandler DatabaseConnectionHandler { get; set; }

        [Inject]
        public ISetupDatabaseServiceProvider SetupDatabaseServiceProvider { get; set; }

        /// <summary>
        /// Loaded once in OnInitializedAsync. OnOk later uses it to turn exceptions into a
        /// user-facing message, so it stays null if loading failed before this assignment.
        /// </summary>
        public Translation Translation;

        public string Core;

        public string Reports;

        public string ErrorMessage;

        /// <summary>
        /// Set around both async operations, with StateHasChanged pushed right after setting it, so
        /// the busy state renders before the slow work starts.
        /// </summary>
        public bool IsLoading = false;

        public string DatabaseProvider;

        protected override async Task OnInitializedAsync()
        {
            IsLoading = true;
            await InvokeAsync(StateHasChanged);

            try
            {
                Translation = await TranslationService.GetTranslationWithoutInvoice("en", CancellationToken.None);
                var settings = SettingsFileUpdater.GetSnapshot();
                Core = settings.Get<string>("database.connectionString");
                Reports = settings.Get<string>("reporting.database.connectionString");
                // A missing provider key falls back to SQLite, the same default the config summary
                // card uses.
                DatabaseProvider = settings.Get<string>("database.provider") ?? "SQLite";
                await base.OnInitializedAsync();
            }
            catch (Exception e)
            {
                // Failures are only logged and the page still renders, with any field not reached
                // before the exception left null.
                Logger.LogError(e, e.Message);
            }
            finally
            {
                IsLoading = false;
            }
        }

        public async Task OnOk()
        {
            IsLoading = true;
            await InvokeAsync(StateHasChanged);

            try
            {
                var settings = SettingsFileUpdater.GetSnapshot();
                // The edited strings go into an in-memory copy of the settings first, so the
                // handler sees the new values before anything is written to the file.
                var dynamicSettings = settings.GetDynamicSettings();
                dynamicSettings = dynamicSettings
                    .Update("database.connectionString", Core)
                    .Update("reporting.database.connectionString", Reports);

                // Writing the file is passed in as a callback rather than done here, so the
                // handler decides whether and when it runs.
                var navigateTo = await DatabaseConnectionHandler.HandleExistingDatabaseAndGetNavigationUrl(dynamicSettings, async ct =>
                {
                    using var updater = await SettingsFileUpdater.GetUpdaterAsync(ct).ConfigureAwait(false);

                    // Both keys are staged on one updater and committed together, matching the two
                    // updates made to the in-memory copy above.
                    updater.Update("database.connectionString", Core);
                    updater.Update("reporting.database.connectionString", Reports);

                    await updater.CommitAsync(ct).ConfigureAwait(false);
                }, CancellationToken.None).ConfigureAwait(false);

                // If the setup database service is not initialized, no navigation happens and the
                // user stays on this page.
                if (SetupDatabaseServiceProvider.IsInitialized)
                {
                    NavigationManager.NavigateTo(navigateTo, false, false);
                }
            }
            catch (Exception e)
            {
                Logger.LogError(e, e.Message);
                // The exception is turned into a display message with the Translation loaded at
                // startup.
                ErrorMessage = ErrorMessageHelper.GetMessage(e, Translation);
            }
            finally
            {
                IsLoading = false;
            }
        }
    }
}
