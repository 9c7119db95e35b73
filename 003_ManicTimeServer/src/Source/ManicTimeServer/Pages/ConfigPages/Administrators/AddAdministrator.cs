/*
 * Blazor setup page at /addAdmin that grants administrator rights, either to an account entered by
 * user name when Windows authentication is active on a Windows host, or to an email and password
 * pair otherwise. Initialization loads the English translation, the current administrator list and
 * the authentication mode, but only once the setup database provider reports it is initialized.
 * Every add path raises the loading flag and then runs AddDbAdmin. AddDbAdmin checks the license
 * seat count, may ask the browser for confirmation, asks a security service picked from the
 * configured authentication type to add the administrator, and turns the result into a form reset
 * or an error message. The render tree is built by hand and switches between the two form layouts
 * on IsWindowsAuthentication, while the CancellationTokenSource is shared two-way with the
 * surrounding layout.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.SecurityTypes;
using Oblatix.ManicTime.Server.Setup.DatabaseConnectionHandling;
using Oblatix.ManicTime.Server.Setup.DatabaseHandling;
using Oblatix.ManicTime.Server.Setup.ErrorMessageHandling;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Setup.Pages.Layouts;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.ManicTime.Server.Setup.Pages.ConfigPages.Administrators;

[Route("/addAdmin")]
public class AddAdministrator : ComponentBase
{
    /// <summary>
    /// Used as a service locator: the security service factory, the license verifier and the user
    /// database are all resolved from it at call time, and its IsInitialized flag gates the whole
    /// initialization.
    /// </summary>
    [Inject] public ISetupDatabaseServiceProvider  SetupDatabaseServiceProvider { get; set; } = null!;
    [Inject] public ILogger<AddAdministrator>      Logger                       { get; set; } = null!;
    [Inject] public TranslationService             TranslationService           { get; set; } = null!;
    [Inject] public SettingsFileUpdater            SettingsFileUpdater          { get; set; } = null!;
    [Inject] public SetupAdministrationService     SetupAdministrationService   { get; set; } = null!;
    /// <summary>
    /// Receives the text shown while an administrator is being created; it is pushed before the
    /// loading flag is raised.
    /// </summary>
    [Inject] public IObserver<LoadingContextChanged> LoadingTextObserver          { get; set; } = null!;
    /// <summary>
    /// Used only to show the browser's confirm dialog when the license seat limit is reached.
    /// </summary>
    [Inject] public IJSRuntime JsRuntime { get; set; } = null!;

    /// <summary>
    /// Null until initialization succeeds; every lookup goes through ?. so a render before loading
    /// shows empty labels instead of throwing.
    /// </summary>
    public Translation?            Translation;
    /// <summary>
    /// Shown one name per line in the read-only textarea at the bottom of the page.
    /// </summary>
    public string[]                       Administrators         = Array.Empty<string>();
    public string?                 Username;
    public string?                 Email;
    public string?                 Password;
    public string?                 ConfirmPassword;
    /// <summary>
    /// Set by the first submit attempt and cleared after a successful create; until then empty
    /// fields get no red border and no mismatch message.
    /// </summary>
    public bool                           WasFormValidated;
    public bool                           IsLoading;
    /// <summary>
    /// Created during initialization and replaced whenever it is found cancelled or an add of the
    /// current user fails; the layout can also swap it through CancellationTokenSourceChanged.
    /// </summary>
    public CancellationTokenSource?       CancellationTokenSource;
    public string?                        ErrorMessage;
    public bool                           IsWindowsAuthentication;

    protected override async Task OnInitializedAsync()
    {
        // When the provider isn't ready the page renders with no translation, no administrators
        // and the email form, because IsWindowsAuthentication stays false.
        if (!SetupDatabaseServiceProvider.IsInitialized) {
            return;
        }

        IsLoading = true;
        // Renders the loading state before the awaited loads below begin.
        await InvokeAsync(StateHasChanged);
        // Must exist before SetExistingAdministrators, which dereferences it with the
        // null-forgiving operator.
        CancellationTokenSource = new CancellationTokenSource();

        try
        {
            Translation = await TranslationService.GetTranslationWithoutInvoice("en", CancellationToken.None);
            await SetExistingAdministrators();

            // True when the setting is missing or equals "Windows" and the host OS is Windows; for
            // example a "Windows" setting on Linux gives false and the email form.
            IsWindowsAuthentication = SettingsFileUpdater.GetSnapshot().Get<string>("web.authentication.type") is null or "Windows" &&
                                      OperatingSystem.IsWindows();
        }
        catch (Exception e)
        {
            ErrorMessage = e.GetMessage(Translation!);
            Logger.LogError(e, e.Message);
        }
        finally
        {
            // No explicit re-render is needed here because the framework renders again once
            // OnInitializedAsync completes, by which point IsLoading is already false.
            await base.OnInitializedAsync();
            IsLoading = false;
        }
    }

    private async Task SetExistingAdministrators()
    {
        // Because of ConfigureAwait(false) the code after this may run off the renderer's context,
        // which is why the callers refresh the UI through InvokeAsync(StateHasChanged).
        var administrators = await SetupAdministrationService
          .GetAdministratorsAsync(CancellationTokenSource!.Token)
          .ConfigureAwait(false);

        Administrators = administrators;
    }

    /// <summary>
    /// Bound to the layout's OnOk and to both "add" buttons. An invalid form only marks the form as
    /// validated, so red borders appear and nothing is sent.
    /// </summary>
    private async Task AddAdmin()
    {
        LoadingTextObserver.OnNext(new LoadingContextChanged(Translation?.Mapper.GetValueOrDefault("setup.creatingAdmin")));
        IsLoading = true;
        await InvokeAsync(StateHasChanged);

        try
        {
            // IsFormValid has a side effect: it sets WasFormValidated even when it returns false.
            if (IsFormValid())
            {
                await AddDbAdmin();
            }
        }
        catch (Exception e)
        {
            ErrorMessage = e.GetMessage(Translation!);
            Logger.LogError(e, e.Message);
        }
        finally
        {
            // Runs on success, failure and validation rejection alike, so reset fields or a new
            // ErrorMessage are always drawn.
            IsLoading = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Handler for the Windows-only "current user" button. It clears Username and Email so the name
    /// handed to AddAdministratorAsync is null, and it skips IsFormValid.
    /// </summary>
    private async Task AddCurrentAsAdmin()
    {
        LoadingTextObserver.OnNext(new LoadingContextChanged(Translation?.Mapper.GetValueOrDefault("setup.creatingAdmin")));
        IsLoading = true;
        await InvokeAsync(StateHasChanged);
        try
        {
            Username = null;
            Email = null;
            await AddDbAdmin();
        }
        catch (Exception e)
        {
            // A fresh source is created after a failure so the next attempt does not start with a
            // token that may already be cancelled.
            CancellationTokenSource = new CancellationTokenSource();
            ErrorMessage = e.GetMessage(Translation!);
            Logger.LogError(e, e.Message);
        }
        finally
        {
            IsLoading = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// The steps run in order: seat check, optional confirmation, token refresh, add call, then
    /// mapping of the result to page state.
    /// </summary>
    private async Task AddDbAdmin()
    {
        var count = await IsUserCountOverLicenseLimitAsync();
        // Over the limit and the user cancels the dialog: nothing is added and no error message is
        // set.
        if (count && !await JsRuntime.InvokeAsync<bool>("confirm", Translation?.Mapper.GetValueOrDefault("setup.addedUserWillBeArchived")))
        {
            return;
        }

        // A source cancelled earlier, for example by the layout, is replaced so that the add call
        // is not cancelled at once.
        if (CancellationTokenSource!.IsCancellationRequested)
        {
            CancellationTokenSource = new CancellationTokenSource();
        }

        // The security service is created on each call from the settings snapshot's authentication
        // type. The name sent is Username when set and otherwise Email, so in the email form it is
        // Email and in the Windows form it is the typed user name.
        var addAdministratorResult = await
          SetupDatabaseServiceProvider.GetRequiredService<SecurityServiceFactory>().Create(SettingsFileUpdater.GetSnapshot().GetAuthentitcationType())
            .AddAdministratorAsync(Username ?? Email, Password, CancellationTokenSource.Token)
            .ConfigureAwait(false);

        switch (addAdministratorResult)
        {
            // The form is cleared and WasFormValidated reset, so the now-empty fields don't show
            // red borders, and the administrator list is reloaded.
            case AddAdministratorResult.Created:
                Username = null;
                Email = null;
                Password = null;
                ConfirmPassword = null;
                WasFormValidated = false;
                await SetExistingAdministrators();
                break;
            case AddAdministratorResult.NotFound:
                ErrorMessage = Translation?.Mapper.GetValueOrDefault("setup.userNotFound");
                break;
            // An invalid user name is reported with the invalid-email message.
            case AddAdministratorResult.InvalidUsername:
                ErrorMessage = Translation?.Mapper.GetValueOrDefault("setup.invalidEmail");
                break;
            case AddAdministratorResult.InvalidPassword:
                ErrorMessage = Translation?.Mapper.GetValueOrDefault("setup.invalidPassword");
                break;
            // Any other result throws; the callers catch it, log it and show it through
            // ErrorMessage.
            default:
                throw new ArgumentOutOfRangeException(nameof(addAdministratorResult));
        }
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the form is valid either in Windows mode with a
    /// non-empty Username, or in any mode with non-empty Email, Password and ConfirmPassword where
    /// both passwords are equal.
    /// </summary>
    private bool IsFormValid()
    {
        WasFormValidated = true;
        return IsWindowsAuthentication && !string.IsNullOrEmpty(Username) ||
               !string.IsNullOrEmpty(Email) && !string.IsNullOrEmpty(Password) && !string.IsNullOrEmpty(ConfirmPassword) && Password == ConfirmPassword;
    }

    /// <summary>
    /// Counts only non-archived users. The result is true when that count is at least the licensed
    /// AllowedUsers, or at least 1 when there is no license snapshot. For example, AllowedUsers 5
    /// with 5 active users gives true, and so does no license with 1 user.
    /// </summary>
    public async Task<bool> IsUserCountOverLicenseLimitAsync(CancellationToken cancellationToken=default)
    {
        var license = SetupDatabaseServiceProvider.GetRequiredService<PersonalLicenseVerifier>().GetSnapshot();

        var users = await SetupDatabaseServiceProvider.GetRequiredService<IUserDatabase>()
            .GetAsync(UserDatabaseQuery.All with {IncludeArchived = false}, cancellationToken)
            .ConfigureAwait(false);
        
        // The comparison is >=, so reaching the limit exactly already triggers the confirmation,
        // since one more user would exceed it.
        return users.Length >= (license?.AllowedUsers ?? 1);
    }

    /// <summary>
    /// Wraps the form in SettingsLayout with its own buttons turned off. The sequence numbers are
    /// fixed literals because Blazor's diffing relies on them staying stable between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SettingsLayout>(0);
        builder.AddAttribute(1, "Title", Translation?.Mapper.GetValueOrDefault("setup.addAdminTitle"));
        builder.AddAttribute(2, "ShowOkCancelButtons", false);
        builder.AddAttribute(3, "ShowNextButton", false);
        builder.AddAttribute(4, "OnOk", new Func<Task>(AddAdmin));
        builder.AddAttribute(5, "BackUrl", Urls.Index());
        builder.AddAttribute(6, "IsLoading", IsLoading);
        // Together with the IsLoading attribute above, this callback makes IsLoading a two-way
        // binding with the layout.
        builder.AddAttribute(7, "IsLoadingChanged", EventCallback.Factory.Create<bool>(this, value => IsLoading = value));
        builder.AddAttribute(8, "CancellationTokenSource", CancellationTokenSource);
        // Lets the layout replace the shared source, for example after it cancels one.
        builder.AddAttribute(9, "CancellationTokenSourceChanged",
            EventCallback.Factory.Create<CancellationTokenSource>(this, value => CancellationTokenSource = value));
        builder.AddAttribute(10, "ChildContent", (RenderFragment)BuildLayoutContent);
        builder.CloseComponent();
    }

    /// <summary>
    /// The two branches use separate sequence ranges, 0–31 and 40–107, and both end in the shared
    /// tail at 120–129, so switching modes never makes the diff match elements across layouts.
    /// </summary>
    private void BuildLayoutContent(RenderTreeBuilder builder)
    {
        if (IsWindowsAuthentication)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row offset-3");
            builder.OpenElement(2, "button");
            builder.AddAttribute(3, "class", "col-5 btn btn-reports");
            builder.AddAttribute(4, "style", "width: 300px;");
            builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddCurrentAsAdmin));
            builder.AddContent(6, Translation?.Mapper.GetValueOrDefault("setup.currentUserAsAdmin"));
            builder.CloseElement();
            builder.CloseElement();

            // This label is fixed markup and is not looked up in Translation.
            builder.AddMarkupContent(7, "<div class=\"row offset-3 my-2\"><p class=\"m-0 p-0\">Add other user:</p></div>");

            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "row align-items-center ps-2 mb-3");
            builder.OpenElement(10, "label");
            builder.AddAttribute(11, "class", "col-3");
            builder.AddAttribute(12, "for", "username");
            builder.AddContent(13, Translation?.Mapper.GetValueOrDefault("administration.users.username"));
            builder.CloseElement();
            builder.OpenElement(14, "input");
            builder.AddAttribute(15, "type", "text");
            builder.AddAttribute(16, "id", "username");
            builder.AddAttribute(17, "class", "form-control settings-input col-5");
            builder.AddAttribute(18, "autocomplete", "off");
            // The red border appears only after a submit attempt and only while Username is empty.
            builder.AddAttribute(19, "style", string.IsNullOrEmpty(Username) && WasFormValidated ? "border-color: red;" : "");
            builder.AddAttribute(20, "value", BindConverter.FormatValue(Username));
            // The binder writes the typed text into Username on change. SetUpdatesAttributeName
            // marks "value" as updated by that event so the renderer doesn't overwrite what the
            // user typed.
            builder.AddAttribute(21, "onchange", EventCallback.Factory.CreateBinder(this, value => Username = value, Username));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.OpenElement(22, "button");
            builder.AddAttribute(23, "class", "col-5 settings-input btn btn-reports ms-3");
            builder.AddAttribute(24, "style", "width: 300px;");
            // This button runs the same validated path as the layout's OK.
            builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddAdmin));
            builder.AddContent(26, Translation?.Mapper.GetValueOrDefault("setup.addAdminTitle"));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "col-5 offset-3 ps-2");
            builder.OpenElement(29, "p");
            builder.AddAttribute(30, "class", "text-danger");
            builder.AddContent(31, ErrorMessage);
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            // Shared by both password inputs: after a submit attempt they turn red when the
            // confirmation is empty or differs from Password.
            var passwordStyle = (string.IsNullOrEmpty(ConfirmPassword) || Password != ConfirmPassword) && WasFormValidated ? "border-color: red;" : "";

            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "row align-items-center ps-2 mb-3");
            builder.OpenElement(42, "label");
            builder.AddAttribute(43, "class", "col-3");
            builder.AddAttribute(44, "for", "email");
            builder.AddContent(45, Translation?.Mapper.GetValueOrDefault("emailAddress"));
            builder.CloseElement();
            builder.OpenElement(46, "input");
            builder.AddAttribute(47, "type", "text");
            builder.AddAttribute(48, "name", "a");
            builder.AddAttribute(49, "id", "email");
            builder.AddAttribute(50, "class", "form-control settings-input col-5");
            builder.AddAttribute(51, "autocomplete", "new-password");
            builder.AddAttribute(52, "style", string.IsNullOrEmpty(Email) && WasFormValidated ? "border-color: red;" : "");
            builder.AddAttribute(53, "value", BindConverter.FormatValue(Email));
            builder.AddAttribute(54, "onchange", EventCallback.Factory.CreateBinder(this, value => Email = value, Email));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(55, "div");
            builder.AddAttribute(56, "class", "row align-items-center ps-2 mb-3");
            builder.OpenElement(57, "label");
            builder.AddAttribute(58, "class", "col-3");
            builder.AddAttribute(59, "for", "pass");
            builder.AddContent(60, Translation?.Mapper.GetValueOrDefault("password"));
            builder.CloseElement();
            builder.OpenElement(61, "input");
            builder.AddAttribute(62, "type", "password");
            builder.AddAttribute(63, "name", "k");
            builder.AddAttribute(64, "id", "pass");
            builder.AddAttribute(65, "class", "form-control settings-input password-input col-5");
            builder.AddAttribute(66, "style", passwordStyle);
            builder.AddAttribute(67, "autocomplete", "new-password");
            builder.AddAttribute(68, "value", BindConverter.FormatValue(Password));
            builder.AddAttribute(69, "onchange", EventCallback.Factory.CreateBinder(this, value => Password = value, Password));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(70, "div");
            builder.AddAttribute(71, "class", "row align-items-center ps-2 mb-2");
            builder.OpenElement(72, "label");
            builder.AddAttribute(73, "class", "col-3");
            builder.AddAttribute(74, "for", "confirmPass");
            builder.AddContent(75, Translation?.Mapper.GetValueOrDefault("setup.confirmPassword"));
            builder.CloseElement();
            builder.OpenElement(76, "input");
            builder.AddAttribute(77, "type", "password");
            builder.AddAttribute(78, "name", "b");
            builder.AddAttribute(79, "id", "confirmPass");
            builder.AddAttribute(80, "class", "form-control settings-input password-input col-5");
            builder.AddAttribute(81, "style", passwordStyle);
            builder.AddAttribute(82, "autocomplete", "new-password");
            builder.AddAttribute(83, "value", BindConverter.FormatValue(ConfirmPassword));
            builder.AddAttribute(84, "onchange", EventCallback.Factory.CreateBinder(this, value => ConfirmPassword = value, ConfirmPassword));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            // The mismatch text is shown only after a submit attempt; an empty confirmation alone
            // shows just the red border.
            if (Password != ConfirmPassword && WasFormValidated)
            {
                builder.OpenElement(85, "p");
                builder.AddAttribute(86, "class", "text-danger offset-3 p-0");
                builder.AddContent(87, Translation?.Mapper.GetValueOrDefault("setup.passwordsMustMatch"));
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(88, "div");
            builder.AddAttribute(89, "class", "row mb-3 offset-3");
            builder.OpenElement(90, "div");
            builder.AddAttribute(91, "class", "col-5 p-0");
            // Raw markup whose inline onclick calls a page-level showPassword script directly,
            // outside Blazor's event handling.
            builder.AddMarkupContent(92, "<input type=\"checkbox\" onclick=\"showPassword()\" id=\"showPass\">");
            builder.OpenElement(93, "label");
            builder.AddAttribute(94, "for", "showPass");
            builder.AddContent(95, Translation?.Mapper.GetValueOrDefault("showPassword"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(96, "div");
            builder.AddAttribute(97, "class", "col-5 offset-3 ps-2");
            builder.OpenElement(98, "p");
            builder.AddAttribute(99, "class", "text-danger");
            builder.AddContent(100, ErrorMessage);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(101, "div");
            builder.AddAttribute(102, "class", "row offset-3 mb-3");
            builder.OpenElement(103, "button");
            builder.AddAttribute(104, "class", "col-5 btn btn-reports");
            builder.AddAttribute(105, "style", "width: 300px;");
            builder.AddAttribute(106, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddAdmin));
            builder.AddContent(107, Translation?.Mapper.GetValueOrDefault("setup.addAdminTitle"));
            builder.CloseElement();
            builder.CloseElement();
        }

        // The shared tail is rendered in both modes and lists the current administrators.
        builder.AddMarkupContent(120, "<br>");
        builder.OpenElement(121, "p");
        builder.AddAttribute(122, "class", "ps-2");
        builder.AddContent(123, Translation?.Mapper.GetValueOrDefault("setup.existingAdmins"));
        builder.AddContent(124, ":");
        builder.CloseElement();
        builder.OpenElement(125, "textarea");
        builder.AddAttribute(126, "rows", "10");
        builder.AddAttribute(127, "class", "w-100 py-2 px-3");
        builder.AddAttribute(128, "disabled", "disabled");
        // Each administrator goes on its own line; an empty array leaves the textarea blank.
        builder.AddContent(129, string.Join("\n", Administrators));
        builder.CloseElement();
    }
}
