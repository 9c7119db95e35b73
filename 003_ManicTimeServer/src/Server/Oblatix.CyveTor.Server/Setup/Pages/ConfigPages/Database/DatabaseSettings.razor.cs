/*
 * Blazor setup page that collects database connection details for the provider already chosen in
 * the shared DatabaseSetupState. On initialization it accepts only the MsSql or PostgreSql
 * provider and pre-fills the server, both database names and the username. On submit it validates
 * the form and builds a DatabaseSetupConnectionInfo. It then asks DatabaseConnectionHandler either
 * to create new databases or to use existing ones, and navigates to the URL the handler returns.
 * Any failure becomes a translated message in ErrorMessage.
 */
using Oblatix.ManicTime.Server.Setup.DatabaseConnectionHandling;
using Oblatix.ManicTime.Server.Setup.DatabaseHandling;
using Oblatix.ManicTime.Server.Setup.ErrorMessageHandling;
using Oblatix.ManicTime.Server.TranslationServices;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;

// ReSharper disable DuplicatedStatements

namespace Oblatix.ManicTime.Server.Setup.Pages.ConfigPages.Database;

public partial class DatabaseSettings : ComponentBase
{
    /// <summary>
    /// Read from the "newDb" query value; true makes OnOk take the create path with the admin
    /// credentials held in the setup state, false takes the existing-database path.
    /// </summary>
    [Parameter]
    [SupplyParameterFromQuery(Name = "newDb")]
    public bool NewDatabase { get; set; }

    [Inject]
    public NavigationManager NavigationManager { get; set; } = null!;
    [Inject]
    public ILogger<DatabaseSettings> Logger { get; set; } = null!;
    [Inject]
    public TranslationService TranslationService { get; set; } = null!;
    [Inject]
    public DatabaseConnectionHandler DatabaseConnectionHandler { get; set; } = null!;
    [Inject]
    public DatabaseSetupState DatabaseSetupState { get; set; } = null!;
    [Inject]
    public ISetupDatabaseServiceProvider SetupDatabaseServiceProvider { get; set; } = null!;

    public string ServerName { get; set; } = null!;
    public Translation? Translation;
    public bool WasFormValidated;
    public bool IsLoading;
    public string ErrorMessage = null!;

    public CancellationTokenSource? CancellationTokenSource;
    public string CoreDbName = "";
    public string ReportsDbName = "";
    public string Password = "";
    public string Username = "";
    private string _databaseProvider = null!;

    protected override async Task OnInitializedAsync()
    {
        IsLoading = true;
        await InvokeAsync(StateHasChanged);

        try
        {
            Translation = await TranslationService.GetTranslationWithoutInvoice("en");

            switch (DatabaseSetupState.DatabaseProvider)
            {
                // Only these two provider strings are accepted; any other value throws, and the
                // catch below sends the user back to provider selection.
                case "MsSql" or "PostgreSql":
                    _databaseProvider = DatabaseSetupState.DatabaseProvider;
                    break;
                default:
                    throw new InvalidOperationException(
                        $"Database provider not supported: {DatabaseSetupState.DatabaseProvider}");
            }

            // The defaults apply only when the setup state has no server name: MsSql gets
            // "localhost", and any other accepted provider gets "localhost:5432".
            ServerName = DatabaseSetupState.ServerName
                         ?? (DatabaseSetupState.DatabaseProvider == "MsSql"
                             ? "localhost"
                             : "localhost:5432");
            
            // This source supplies the token that OnOk passes to the connection handler.
            CancellationTokenSource = new CancellationTokenSource();
            
            CoreDbName = DatabaseTypeFullName.ManicTimeCore;
            ReportsDbName = DatabaseTypeFullName.ManicTimeReports;
            Username = "manictimeuser";
        }
        catch (Exception e)
        {
            Logger.LogError(e, e.Message);
            // This matches on the message text thrown above; any other error is only logged and
            // the page stays where it is.
            if (e.Message.Contains("Database provider not supported"))
                NavigationManager.NavigateTo(Urls.DatabaseProviders(), false, false);
        }
        finally
        {
            IsLoading = false;
            await base.OnInitializedAsync();
        }
    }

    protected override bool ShouldRender()
    {
        // Rendering is forced while IsLoading is true, even when the base class would skip it.
        return base.ShouldRender() || IsLoading;
    }

    public async Task OnOk()
    {
        // An invalid form returns before IsLoading changes, so no loading state is shown for it.
        if (!IsFormValid()) return;
        IsLoading = true;
        ErrorMessage = string.Empty;
        await InvokeAsync(StateHasChanged);

        try
        {
            // A source that has already been cancelled is replaced, so each new attempt gets a
            // token that is not yet cancelled.
            if (CancellationTokenSource!.IsCancellationRequested)
                CancellationTokenSource = new CancellationTokenSource();

            var connectionInfo =
                new DatabaseSetupConnectionInfo(_databaseProvider, ServerName, Username, Password, CoreDbName,
                    ReportsDbName);

            string navigationUrl;
            if (NewDatabase)
                navigationUrl = await DatabaseConnectionHandler.HandleCreateDatabaseAndGetNavigationUrl(
                    connectionInfo,
                    DatabaseSetupState.AdminUsername!,
                    DatabaseSetupState.AdminPassword!,
                    CancellationTokenSource.Token);
            else
                navigationUrl = await DatabaseConnectionHandler.HandleExistingDatabaseAndGetNavigationUrl(
                    connectionInfo, 
                    CancellationTokenSource.Token);
            
            NavigationManager.NavigateTo(navigationUrl, false, false);
        }
        catch (Exception e)
        {
            // The shown message is derived from the exception and the loaded translation; the full
            // exception goes only to the log.
            ErrorMessage = ErrorMessageHelper.GetMessage(e, Translation)!;
            Logger.LogError(e, e.Message);
        }
        finally
        {
            IsLoading = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    private bool IsFormValid()
    {
        WasFormValidated = true;
        // Identical names are rejected first with their own translated message; for example, "db"
        // and "db" fail here even when every other field is filled.
        if (!string.IsNullOrEmpty(CoreDbName) && !string.IsNullOrEmpty(ReportsDbName) && CoreDbName == ReportsDbName)
        {
            ErrorMessage = Translation?.Mapper.GetValueOrDefault("setup.namesOfDbCanNotBeIdentical");
            return false;
        }

        // All five fields must be non-empty; an empty field fails without setting an error
        // message.
        return !string.IsNullOrEmpty(ServerName) && !string.IsNullOrEmpty(CoreDbName)
                                                 && !string.IsNullOrEmpty(ReportsDbName)
                                                 && !string.IsNullOrEmpty(Username) && !string.IsNullOrEmpty(Password);
    }
}
