/*
 * A setup page, built by hand as a Blazor render tree, that collects server, database names and
 * login for a database connection. OnInitializedAsync reads the provider and server from the
 * injected DatabaseSetupState, checks the provider and fills in defaults. BuildRenderTree wraps
 * the form in SettingsLayout and hands it OnOk plus two-way bindings for IsLoading and
 * CancellationTokenSource. OnOk validates the fields, builds a DatabaseSetupConnectionInfo and
 * passes it to DatabaseConnectionHandler, either to create new databases or to use existing ones.
 * It then navigates to the URL that the handler returns, or shows a translated error in the form.
 */
using Oblatix.ManicTime.Server.Setup.DatabaseConnectionHandling;
using Oblatix.ManicTime.Server.Setup.DatabaseHandling;
using Oblatix.ManicTime.Server.Setup.ErrorMessageHandling;
using Oblatix.ManicTime.Server.Setup.Pages.Layouts;
using Oblatix.ManicTime.Server.TranslationServices;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Logging;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;


namespace Oblatix.ManicTime.Server.Setup.Pages.ConfigPages.Database;

[Route("/databaseSettings")]
public class DatabaseSettings : ComponentBase
{
    [Inject] public NavigationManager NavigationManager { get; set; } = null!;
    [Inject] public ILogger<DatabaseSettings> Logger { get; set; } = null!;
    [Inject] public TranslationService TranslationService { get; set; } = null!;
    [Inject] public DatabaseConnectionHandler DatabaseConnectionHandler { get; set; } = null!;
    [Inject] public DatabaseSetupState DatabaseSetupState { get; set; } = null!;
    [Inject] public ISetupDatabaseServiceProvider SetupDatabaseServiceProvider { get; set; } = null!;
    public Translation? Translation;
    public string ServerName { get; set; } = null!;
    public string CoreDbName = "";
    public string ReportsDbName = "";

    public string Password = "";
    public string Username = "";
    /// <summary>
    /// Bound from the "newDb" query value. When true, OnOk takes the create path with the admin
    /// credentials, the server name field is disabled, and Back leads to the administrator
    /// credentials page instead of the providers page.
    /// </summary>
    [Parameter][SupplyParameterFromQuery(Name = "newDb")]public bool NewDatabase {  get; set; }

    private string _databaseProvider = null!;

    public bool WasFormValidated;
    public bool IsLoading;
    public string? ErrorMessage;

    /// <summary>
    /// Shared with SettingsLayout through an attribute and a Changed callback, so the layout can
    /// cancel a running OnOk. It stays null if initialization fails before it is assigned.
    /// </summary>
    public CancellationTokenSource CancellationTokenSource = null!;

    protected override async Task OnInitializedAsync()
    {
        IsLoading = true;
        // Renders the loading state before the translation is awaited.
        await InvokeAsync(StateHasChanged);
        try
        {
            Translation = await TranslationService.GetTranslationWithoutInvoice("en", CancellationToken.None);
            // Only "MsSql" and "PostgreSql" are accepted. Any other value throws, and the catch
            // below sends the user back to provider selection.
            if (DatabaseSetupState.DatabaseProvider != "MsSql" &&
                DatabaseSetupState.DatabaseProvider != "PostgreSql")
                throw new InvalidOperationException("Database provider not supported: " + DatabaseSetupState.DatabaseProvider);

            _databaseProvider = DatabaseSetupState.DatabaseProvider;
            // A server name already in the setup state wins. Otherwise MsSql gets "localhost" and
            // PostgreSql gets "localhost:5432".
            ServerName = DatabaseSetupState.ServerName ?? (DatabaseSetupState.DatabaseProvider == "MsSql" 
                ? @"localhost" 
                : @"localhost:5432");
            CancellationTokenSource = new CancellationTokenSource();
            CoreDbName = DatabaseTypeFullName.ManicTimeCore;
            ReportsDbName = DatabaseTypeFullName.ManicTimeReports;
            Username = "manictimeuser";
        }
        catch (Exception e)
        {
            Logger.LogError(e, e.Message);

            // Matches the text of the exception thrown above. Any other failure is only logged, so
            // fields assigned after the failing step keep their initial values.
            if (e.Message.Contains("Database provider not supported"))
                NavigationManager.NavigateTo(Urls.DatabaseProviders());
        }
        finally
        {
            IsLoading = false;
            await base.OnInitializedAsync();
        }
    }

    /// <summary>
    /// Keeps rendering while IsLoading is set, whatever the base decision is.
    /// </summary>
    protected override bool ShouldRender() => base.ShouldRender() || IsLoading;

    public async Task OnOk()
    {
        // Invalid input returns before any handler call. IsFormValid has already set
        // WasFormValidated, so empty fields get red borders the next time the form renders.
        if (!IsFormValid()) return;

        IsLoading = true;
        // Clears the error from an earlier attempt before the new one starts.
        ErrorMessage = string.Empty;
        await InvokeAsync(StateHasChanged);

        try
        {
            // A cancelled source stays cancelled. It is replaced so the new attempt does not start
            // with an already cancelled token.
            if (CancellationTokenSource.IsCancellationRequested)
                CancellationTokenSource = new CancellationTokenSource();

            DatabaseSetupConnectionInfo dbInfo = new DatabaseSetupConnectionInfo(_databaseProvider, ServerName, Username, Password, CoreDbName, ReportsDbName);

            // Both handler paths return the next URL. The create path also needs the admin
            // username and password held in the setup state.
            string url = NewDatabase
                ? await DatabaseConnectionHandler.HandleCreateDatabaseAndGetNavigationUrl(dbInfo, DatabaseSetupState.AdminUsername, DatabaseSetupState.AdminPassword, CancellationTokenSource.Token) 
                : await DatabaseConnectionHandler.HandleExistingDatabaseAndGetNavigationUrl(dbInfo, CancellationTokenSource.Token);

            NavigationManager.NavigateTo(url);
        }
        catch (Exception e)
        {
            // Converts the exception into a translated message that BuildSettingsForm shows in the
            // red paragraph.
            ErrorMessage = ErrorMessageHelper.GetMessage(e, Translation!);
            Logger.LogError(e, e.Message);
        }
        finally
        {
            IsLoading = false;
            // Renders again to hide the loading state and show any error.
            await InvokeAsync(StateHasChanged);
        }
    }

    private bool IsFormValid()
    {
        WasFormValidated = true;
        // Identical names get their own message, for example "X" and "X". This check runs only
        // when both names are non-empty; empty names fall through to the check below.
        if (!string.IsNullOrEmpty(CoreDbName) && !string.IsNullOrEmpty(ReportsDbName) && CoreDbName == ReportsDbName)
        {
            ErrorMessage = Translation?.Mapper.GetValueOrDefault("setup.namesOfDbCanNotBeIdentical");
            return false;
        }

        // Any empty field fails without setting a message. Only the red borders, driven by
        // WasFormValidated, show the user what is missing.
        return !string.IsNullOrEmpty(ServerName) &&
               !string.IsNullOrEmpty(CoreDbName) &&
               !string.IsNullOrEmpty(ReportsDbName) &&
               !string.IsNullOrEmpty(Username) &&
               !string.IsNullOrEmpty(Password);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SettingsLayout>(0);
        builder.AddAttribute(1, "Title", Translation?.Mapper.GetValueOrDefault("setup.databaseSettingsTitle"));
        builder.AddAttribute(2, "ShowOkCancelButtons", false);
        builder.AddAttribute(3, "ShowFinishButton", true);
        builder.AddAttribute(4, "OnOk", new Func<Task>(OnOk));
        // The Urls helpers are called with an empty string here but with no argument in
        // OnInitializedAsync and BuildFooterButtons.
        builder.AddAttribute(5, "BackUrl", NewDatabase ? Urls.DatabaseAdministratorCredentials("") : Urls.DatabaseProviders(""));
        builder.AddAttribute(6, "OffsetAdditionalButtons", false);
        builder.AddAttribute(7, "IsLoading", IsLoading);
        // Lets SettingsLayout change IsLoading and replace the token source, keeping both in step
        // with this component.
        builder.AddAttribute(8, "IsLoadingChanged", EventCallback.Factory.Create<bool>(this, value => IsLoading = value));
        builder.AddAttribute(9, "CancellationTokenSource", CancellationTokenSource);
        builder.AddAttribute(10, "CancellationTokenSourceChanged", EventCallback.Factory.Create<CancellationTokenSource>(this, value => CancellationTokenSource = value));
        builder.AddAttribute(11, "ChildContent", (RenderFragment)BuildSettingsForm);
        builder.AddAttribute(12, "AdditionalFooterButtons", (RenderFragment)BuildFooterButtons);
        builder.CloseComponent();
    }

    private void BuildSettingsForm(RenderTreeBuilder builder)
    {
        // Text rows start at multiples of 20 because AddTextInputRow uses sequence numbers from
        // its start up to start + 13. The server name is disabled when creating a new database.
        AddTextInputRow(builder, 0, "serverName", "setup.serverName", ServerName, value => ServerName = value, NewDatabase);
        AddTextInputRow(builder, 20, "coreName", "setup.coreDbName", CoreDbName, value => CoreDbName = value, false);
        AddTextInputRow(builder, 40, "reportsName", "setup.reportsDbName", ReportsDbName, value => ReportsDbName = value, false);

        builder.OpenElement(60, "div");
        builder.AddAttribute(61, "class", "alert alert-info");
        builder.AddAttribute(62, "role", "alert");
        builder.OpenElement(63, "p");
        builder.AddAttribute(64, "class", "m-0");
        // The hint text depends on whether the databases are to be created or already exist.
        builder.AddContent(65, Translation?.Mapper.GetValueOrDefault(NewDatabase ? "setup.provideUserOfNotCreatedDb" : "setup.provideUserOfCreatedDb"));
        builder.CloseElement();
        builder.CloseElement();

        // This row uses sequence numbers 70 to 83, so the password block can start at 90.
        AddTextInputRow(builder, 70, "username", "administration.users.username", Username, value => Username = value, false);

        builder.OpenElement(90, "div");
        builder.AddAttribute(91, "class", "row align-items-center ps-2 mb-3");
        builder.OpenElement(92, "label");
        builder.AddAttribute(93, "class", "col-3 text-end");
        builder.AddAttribute(94, "for", "password");
        builder.AddContent(95, Translation?.Mapper.GetValueOrDefault("password"));
        builder.CloseElement();
        // The password is built inline rather than through AddTextInputRow because it needs type
        // "password" and a show-password checkbox. Its red border follows the same
        // empty-after-validation rule.
        builder.OpenElement(96, "input");
        builder.AddAttribute(97, "type", "password");
        builder.AddAttribute(98, "class", "form-control settings-input password-input col-5");
        builder.AddAttribute(99, "id", "password");
        builder.AddAttribute(100, "style", string.IsNullOrEmpty(Password) && WasFormValidated ? "border-color: red;" : "");
        builder.AddAttribute(101, "value", BindConverter.FormatValue(Password));
        builder.AddAttribute(102, "onchange", EventCallback.Factory.CreateBinder(this, value => Password = value, Password));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(103, "<br>");
        builder.OpenElement(104, "div");
        builder.AddAttribute(105, "class", "d-flex justify-content-start mt-2 offset-3 ps-0");
        // The checkbox calls a script function named showPassword and has no binding to component
        // state.
        builder.AddMarkupContent(106, "<input class=\"me-2\" type=\"checkbox\" onclick=\"showPassword()\" id=\"showPass\">");
        builder.OpenElement(107, "label");
        builder.AddAttribute(108, "for", "showPass");
        builder.AddContent(109, Translation?.Mapper.GetValueOrDefault("showPassword"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(110, "div");
        builder.AddAttribute(111, "class", "alert alert-info");
        builder.AddAttribute(112, "role", "alert");
        builder.OpenElement(113, "p");
        builder.AddAttribute(114, "class", "m-0");
        // Rendered as raw markup, so any HTML in the translation is kept. A missing translation
        // renders nothing.
        builder.AddContent(115, (MarkupString)(Translation?.Mapper.GetValueOrDefault("setup.databasesDescription") ?? ""));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(116, "p");
        builder.AddAttribute(117, "class", "text-danger");
        // A null or empty ErrorMessage leaves the paragraph empty.
        builder.AddContent(118, ErrorMessage);
        builder.CloseElement();
    }

    private void AddTextInputRow(RenderTreeBuilder builder, int sequence, string id, string labelKey, string value, Action<string> setValue, bool disabled)
    {
        builder.OpenElement(sequence, "div");
        builder.AddAttribute(sequence + 1, "class", "row align-items-center ps-2 mb-3");
        builder.OpenElement(sequence + 2, "label");
        builder.AddAttribute(sequence + 3, "class", "col-3 text-end");
        builder.AddAttribute(sequence + 4, "for", id);
        builder.AddContent(sequence + 5, Translation?.Mapper.GetValueOrDefault(labelKey));
        builder.CloseElement();
        builder.OpenElement(sequence + 6, "input");
        builder.AddAttribute(sequence + 7, "type", "text");
        builder.AddAttribute(sequence + 8, "class", "form-control settings-input col-5");
        builder.AddAttribute(sequence + 9, "id", id);
        builder.AddAttribute(sequence + 10, "disabled", disabled);
        // The border turns red only after a validation attempt and only while the field is still
        // empty.
        builder.AddAttribute(sequence + 11, "style", string.IsNullOrEmpty(value) && WasFormValidated ? "border-color: red;" : "");
        builder.AddAttribute(sequence + 12, "value", BindConverter.FormatValue(value));
        // The binder writes the new text through setValue on the change event.
        // SetUpdatesAttributeName tells the renderer that this binding updates the "value"
        // attribute.
        builder.AddAttribute(sequence + 13, "onchange", EventCallback.Factory.CreateBinder(this, setValue, value));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildFooterButtons(RenderTreeBuilder builder)
    {
        // The Cancel button appears only when SetupDatabaseServiceProvider reports IsInitialized.
        // Otherwise the footer slot stays empty.
        if (!SetupDatabaseServiceProvider.IsInitialized)
            return;

        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "class", "btn btn-reports me-2");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create(this, () => NavigationManager.NavigateTo(Urls.Index())));
        builder.AddContent(3, Translation?.Mapper.GetValueOrDefault("cancel"));
        builder.CloseElement();
    }
}
