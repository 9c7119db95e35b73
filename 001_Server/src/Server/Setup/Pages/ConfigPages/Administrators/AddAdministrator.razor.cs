/*
 * A Blazor page at /addAdmin that adds a server administrator during setup and lists the existing
 * ones. Initialization loads the English translation, the administrator list and whether Windows
 * authentication applies. That flag picks which form the render tree draws: a Windows form with a
 * current-user button and a username box, or an email and password form. Both add paths end in
 * AddDbAdmin, which checks the license user count, may ask the browser to confirm, then calls the
 * security service for the configured authentication type and maps its result to a reset form or
 * an error. IsLoading and CancellationTokenSource are shared two-way with SettingsLayout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Licensing;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.SecurityTypes;
using Oblatix.ManicTime.Server.Setup.DatabaseConnectionHandling;
using Oblatix.ManicTime.Server.Setup.DatabaseHandling;
using Oblatix.ManicTime.Server.Setup.ErrorMessageHandling;
using Oblatix.ManicTime.Server.Setup.Pages.Layouts;
using Oblatix.ManicTime.Server.Setup.Pages.Services;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;

namespace Oblatix.ManicTime.Server.Setup.Pages.ConfigPages.Administrators;

[Route("/addAdmin")]
public class AddAdministrator : ComponentBase
{
    [Inject]
    public ISetupDatabaseServiceProvider SetupDatabaseServiceProvider { get; set; } = null!;
    [Inject]
    public ILogger<AddAdministrator> Logger { get; set; } = null!;
    [Inject]
    public TranslationService TranslationService { get; set; } = null!;
    [Inject]
    public SettingsFileUpdater SettingsFileUpdater { get; set; } = null!;
    [Inject]
    public SetupAdministrationService SetupAdministrationService { get; set; } = null!;
    [Inject]
    public IObserver<LoadingContextChanged> LoadingTextObserver { get; set; } = null!;
    [Inject]
    public IJSRuntime JsRuntime { get; set; } = null!;

    /// <summary>
    /// Null until OnInitializedAsync loads it; every lookup goes through ?. so text renders empty
    /// before then.
    /// </summary>
    public Translation? Translation;
    public string? Username;
    public string? Email;
    public string? Password;
    public string? ConfirmPassword;
    /// <summary>
    /// Set by IsFormValid and cleared after a successful add; red borders and the mismatch message
    /// appear only while it is true.
    /// </summary>
    public bool WasFormValidated;
    public bool IsLoading;
    /// <summary>
    /// Created in OnInitializedAsync, and it may be swapped by SettingsLayout through
    /// CancellationTokenSourceChanged or by the add paths once cancelled; the admin list and
    /// AddAdministratorAsync use its token.
    /// </summary>
    public CancellationTokenSource CancellationTokenSource = null!;

    public string? ErrorMessage = null;
    /// <summary>
    /// Usernames from SetupAdministrationService, already filtered to the active authentication
    /// mode, shown newline-joined in the read-only textarea.
    /// </summary>
    public string[] Administrators = Array.Empty<string>();

    /// <summary>
    /// True when the authentication setting is "Windows" or absent and the process runs on Windows;
    /// it chooses the Windows form and lets IsFormValid accept a username alone.
    /// </summary>
    public bool IsWindowsAuthentication;

    protected override async Task OnInitializedAsync()
    {
        // Without an initialized database nothing is loaded, so the page renders with blank
        // translated text and no token source.
        if (!SetupDatabaseServiceProvider.IsInitialized)
            return;

        IsLoading = true;
        // Renders the loading state before the slow awaits below.
        await InvokeAsync(StateHasChanged);
        CancellationTokenSource = new CancellationTokenSource();
        try
        {
            // Always English, and not cancellable through the page's token.
            Translation = await TranslationService.GetTranslationWithoutInvoice("en", CancellationToken.None);
            await SetExistingAdministrators();
            // Example: with the setting absent on Linux the OS check fails, so the password form
            // is shown.
            IsWindowsAuthentication =
                (SettingsFileUpdater.GetSnapshot().Get<string>("web.authentication.type") is
                    "Windows" or null) && OperatingSystem.IsWindows();
        }
        catch (Exception e)
        {
            // Translation may still be null here if its own load threw; GetMessage then returns
            // the raw Message for an ordinary exception.
            ErrorMessage = e.GetMessage(Translation!);
            Logger.LogError(e, e.Message);
        }
        finally
        {
            // IsLoading is cleared after the base call; the render that follows initialization
            // shows the final state.
            await base.OnInitializedAsync();
            IsLoading = false;
        }
    }

    private async Task SetExistingAdministrators()
    {
        // Uses the component's token, so a cancel from SettingsLayout aborts the user query inside
        // GetAdministratorsAsync.
        Administrators = await SetupAdministrationService.GetAdministratorsAsync(CancellationTokenSource.Token)
            .ConfigureAwait(false);
    }

    private async Task AddAdmin()
    {
        // Publishes the loading text to the observer before the loading render.
        LoadingTextObserver.OnNext(new LoadingContextChanged(Translation?.Mapper.GetValueOrDefault("setup.creatingAdmin")));
        IsLoading = true;
        await InvokeAsync(StateHasChanged);
        try
        {
            // An invalid form only re-renders, now with red borders because IsFormValid set
            // WasFormValidated; an ErrorMessage from an earlier attempt is kept.
            if (IsFormValid())
            {
                await AddDbAdmin();
            }
        }
        catch (Exception e)
        {
            // Any thrown exception, including ArgumentOutOfRangeException from an unknown result,
            // becomes ErrorMessage through GetMessage.
            ErrorMessage = e.GetMessage(Translation!);
            Logger.LogError(e, e.Message);
        }
        finally
        {
            // Clears loading and renders whether the add succeeded, was invalid or threw.
            IsLoading = false;
            await InvokeAsync(StateHasChanged);
        }
    }
    private async Task AddCurrentAsAdmin()
    {
        LoadingTextObserver.OnNext(new LoadingContextChanged(Translation?.Mapper.GetValueOrDefault("setup.creatingAdmin")));
        IsLoading = true;
        await InvokeAsync(StateHasChanged);
        try
        {
            // Clearing both fields makes AddDbAdmin pass a null name, and this path skips
            // IsFormValid entirely.
            Username = null;
            Email = null;
            await AddDbAdmin();
        }
        catch (Exception e)
        {
            // Only this path replaces the token source on failure, so the next attempt starts with
            // an uncancelled token.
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

    private async Task AddDbAdmin()
    {
        // The license check and confirmation come before the token reset and the add, so declining
        // leaves everything unchanged.
        var isOverLimit = await IsUserCountOverLicenseLimitAsync();
        if (isOverLimit)
        {
            // Browser confirm dialog through JS interop; it returns false when the user dismisses
            // it.
            var ok = await JsRuntime.InvokeAsync<bool>("confirm", Translation?.Mapper.GetValueOrDefault("setup.addedUserWillBeArchived"));
            if (!ok)
                return;
        }

        // A source already cancelled, for instance by the layout, is replaced so its stale
        // cancellation does not abort this add.
        if (CancellationTokenSource.IsCancellationRequested)
        {
            CancellationTokenSource = new CancellationTokenSource();
        }

        // The security service is built per call from the current settings snapshot. The name is
        // Username when set, else Email: the password form never sets Username, so it passes
        // Email, and AddCurrentAsAdmin passes null.
        var addAdministratorResult = await SetupDatabaseServiceProvider.GetRequiredService<SecurityServiceFactory>()
            .Create(SettingsFileUpdater.GetSnapshot().GetAuthentitcationType())
            .AddAdministratorAsync(Username ?? Email!, Password, CancellationTokenSource.Token)
            .ConfigureAwait(false);

        // Created resets the form and reloads the list; the other three named results set a
        // translated ErrorMessage; anything else throws to the caller's catch.
        switch (addAdministratorResult)
        {
            case AddAdministratorResult.Created:
                Username = null;
                Email = null;
                Password = null;
                ConfirmPassword = null;
                // Cleared so the emptied fields are not drawn with red borders.
                WasFormValidated = false;
                await SetExistingAdministrators();
                break;
            case AddAdministratorResult.NotFound:
                ErrorMessage = Translation?.Mapper.GetValueOrDefault("setup.userNotFound");
                break;
            case AddAdministratorResult.InvalidUsername:
                ErrorMessage = Translation?.Mapper.GetValueOrDefault("setup.invalidEmail");
                break;
            case AddAdministratorResult.InvalidPassword:
                ErrorMessage = Translation?.Mapper.GetValueOrDefault("setup.invalidPassword");
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(addAdministratorResult));
        }
    }

    private bool IsFormValid()
    {
        WasFormValidated = true;
        // Windows mode accepts a non-empty Username alone; in either mode a non-empty Email with
        // matching non-empty passwords also passes. Example: Password "x" with ConfirmPassword "y"
        // fails and marks both password boxes red.
        return (IsWindowsAuthentication && !string.IsNullOrEmpty(Username))
               || (!string.IsNullOrEmpty(Email) && !string.IsNullOrEmpty(Password)
                                                && !string.IsNullOrEmpty(ConfirmPassword)
                                                && Password == ConfirmPassword);
    }

    public async Task<bool> IsUserCountOverLicenseLimitAsync(CancellationToken cancellationToken = default)
    {
        var license = SetupDatabaseServiceProvider.GetRequiredService<LicenseReader>().GetCurrent();
        // Counts only non-archived users; the caller passes no token, so this query is not
        // cancellable from the page.
        var users = await SetupDatabaseServiceProvider.GetRequiredService<IUserDatabase>()
            .GetAsync(UserDatabaseQuery.All with { IncludeArchived = false }, cancellationToken)
            .ConfigureAwait(false);
        // Over when the current count already reaches the quantity, since the new user would
        // exceed it. Example: quantity 5 with 5 active users gives true; with no license, a single
        // existing user gives true.
        return users.Length >= (license?.Data.Quantity ?? 1);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // All page content sits inside SettingsLayout; the sequence numbers are fixed literals
        // that Blazor's diff uses to match frames, so keep them unchanged when editing.
        builder.OpenComponent<SettingsLayout>(0);
        builder.AddAttribute(1, "Title", Translation?.Mapper.GetValueOrDefault("setup.addAdminTitle"));
        builder.AddAttribute(2, "ShowOkCancelButtons", false);
        builder.AddAttribute(3, "ShowNextButton", false);
        builder.AddAttribute(4, "OnOk", new Func<Task>(AddAdmin));
        builder.AddAttribute(5, "BackUrl", Urls.Index());
        // IsLoading and the token source are passed with matching Changed callbacks, so the layout
        // can write new values back into this component.
        builder.AddAttribute(6, "IsLoading", IsLoading);
        builder.AddAttribute(7, "IsLoadingChanged",
            EventCallback.Factory.Create<bool>(this, value => IsLoading = value));
        builder.AddAttribute(8, "CancellationTokenSource", CancellationTokenSource);
        builder.AddAttribute(9, "CancellationTokenSourceChanged",
            EventCallback.Factory.Create<CancellationTokenSource>(this, value => CancellationTokenSource = value));
        builder.AddAttribute(10, "ChildContent", (RenderFragment)BuildSettingsContent);
        builder.CloseComponent();
    }

    private void BuildSettingsContent(RenderTreeBuilder builder)
    {
        // IsWindowsAuthentication is fixed after initialization, so only one form is drawn per
        // page load.
        if (IsWindowsAuthentication)
            BuildWindowsUserForm(builder);
        else
            BuildPasswordUserForm(builder);

        // Sequence numbers continue from 123, past both forms' ranges, so this shared tail never
        // collides with either form's frames.
        builder.AddMarkupContent(123, "<br>");
        builder.OpenElement(124, "p");
        builder.AddAttribute(125, "class", "ps-2");
        builder.AddContent(126, Translation?.Mapper.GetValueOrDefault("setup.existingAdmins"));
        builder.AddContent(127, ":");
        builder.CloseElement();

        builder.OpenElement(129, "textarea");
        builder.AddAttribute(130, "rows", "10");
        builder.AddAttribute(131, "class", "w-100 py-2 px-3");
        builder.AddAttribute(132, "disabled", "disabled");
        // The textarea is disabled, so the admin list is display-only.
        builder.AddContent(133, string.Join("\n", Administrators));
        builder.CloseElement();
    }

    private void BuildWindowsUserForm(RenderTreeBuilder builder)
    {
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "row offset-3");
        builder.OpenElement(13, "button");
        builder.AddAttribute(14, "class", "col-5 btn btn-reports");
        builder.AddAttribute(15, "style", "width: 300px;");
        // Runs AddCurrentAsAdmin, which ignores the username box.
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddCurrentAsAdmin));
        builder.AddContent(17, Translation?.Mapper.GetValueOrDefault("setup.currentUserAsAdmin"));
        builder.CloseElement();
        builder.CloseElement();

        // Literal markup; this caption is not taken from Translation.
        builder.AddMarkupContent(19, "<div class=\"row offset-3 my-2\"><p class=\"m-0 p-0\">Add other user:</p></div>");

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "row align-items-center ps-2 mb-3");
        builder.OpenElement(22, "label");
        builder.AddAttribute(23, "class", "col-3");
        builder.AddAttribute(24, "for", "username");
        builder.AddContent(25, Translation?.Mapper.GetValueOrDefault("administration.users.username"));
        builder.CloseElement();
        builder.OpenElement(27, "input");
        builder.AddAttribute(28, "type", "text");
        builder.AddAttribute(29, "id", "username");
        builder.AddAttribute(30, "class", "form-control settings-input col-5");
        builder.AddAttribute(31, "autocomplete", "off");
        // Red border only after an add attempt with an empty username.
        builder.AddAttribute(32, "style", string.IsNullOrEmpty(Username) && WasFormValidated ? "border-color: red;" : "");
        builder.AddAttribute(33, "value", BindConverter.FormatValue(Username));
        // CreateBinder with SetUpdatesAttributeName is the hand-written form of @bind: the box
        // writes Username on change, and the renderer keeps its value attribute in step.
        builder.AddAttribute(34, "onchange", EventCallback.Factory.CreateBinder(this, value => Username = value, Username));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.OpenElement(36, "button");
        builder.AddAttribute(37, "class", "col-5 settings-input btn btn-reports ms-3");
        builder.AddAttribute(38, "style", "width: 300px;");
        // Same AddAdmin path as the password form, so IsFormValid applies.
        builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddAdmin));
        builder.AddContent(40, Translation?.Mapper.GetValueOrDefault("setup.addAdminTitle"));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "col-5 offset-3 ps-2");
        builder.OpenElement(44, "p");
        builder.AddAttribute(45, "class", "text-danger");
        builder.AddContent(46, ErrorMessage);
        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildPasswordUserForm(RenderTreeBuilder builder)
    {
        // Shared by both password boxes: red after an attempt when the confirmation is empty or
        // differs. Example: Password "abc" with ConfirmPassword "" marks both red.
        var passwordStyle = (string.IsNullOrEmpty(ConfirmPassword) || Password != ConfirmPassword) && WasFormValidated
            ? "border-color: red;"
            : "";

        builder.OpenElement(47, "div");
        builder.AddAttribute(48, "class", "row align-items-center ps-2 mb-3");
        builder.OpenElement(49, "label");
        builder.AddAttribute(50, "class", "col-3");
        builder.AddAttribute(51, "for", "email");
        builder.AddContent(52, Translation?.Mapper.GetValueOrDefault("emailAddress"));
        builder.CloseElement();
        builder.OpenElement(54, "input");
        builder.AddAttribute(55, "type", "text");
        builder.AddAttribute(56, "name", "a");
        builder.AddAttribute(57, "id", "email");
        builder.AddAttribute(58, "class", "form-control settings-input col-5");
        // new-password tells the browser not to autofill saved credentials into these fields.
        builder.AddAttribute(59, "autocomplete", "new-password");
        builder.AddAttribute(60, "style", string.IsNullOrEmpty(Email) && WasFormValidated ? "border-color: red;" : "");
        builder.AddAttribute(61, "value", BindConverter.FormatValue(Email));
        builder.AddAttribute(62, "onchange", EventCallback.Factory.CreateBinder(this, value => Email = value, Email));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(64, "div");
        builder.AddAttribute(65, "class", "row align-items-center ps-2 mb-3");
        builder.OpenElement(66, "label");
        builder.AddAttribute(67, "class", "col-3");
        builder.AddAttribute(68, "for", "pass");
        builder.AddContent(69, Translation?.Mapper.GetValueOrDefault("password"));
        builder.CloseElement();
        builder.OpenElement(71, "input");
        builder.AddAttribute(72, "type", "password");
        builder.AddAttribute(73, "name", "k");
        builder.AddAttribute(74, "id", "pass");
        builder.AddAttribute(75, "class", "form-control settings-input password-input col-5");
        builder.AddAttribute(76, "style", passwordStyle);
        builder.AddAttribute(77, "autocomplete", "new-password");
        builder.AddAttribute(78, "value", BindConverter.FormatValue(Password));
        builder.AddAttribute(79, "onchange", EventCallback.Factory.CreateBinder(this, value => Password = value, Password));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(81, "div");
        builder.AddAttribute(82, "class", "row align-items-center ps-2 mb-2");
        builder.OpenElement(83, "label");
        builder.AddAttribute(84, "class", "col-3");
        builder.AddAttribute(85, "for", "confirmPass");
        builder.AddContent(86, Translation?.Mapper.GetValueOrDefault("setup.confirmPassword"));
        builder.CloseElement();
        builder.OpenElement(88, "input");
        builder.AddAttribute(89, "type", "password");
        builder.AddAttribute(90, "name", "b");
        builder.AddAttribute(91, "id", "confirmPass");
        builder.AddAttribute(92, "class", "form-control settings-input password-input col-5");
        builder.AddAttribute(93, "style", passwordStyle);
        builder.AddAttribute(94, "autocomplete", "new-password");
        builder.AddAttribute(95, "value", BindConverter.FormatValue(ConfirmPassword));
        builder.AddAttribute(96, "onchange", EventCallback.Factory.CreateBinder(this, value => ConfirmPassword = value, ConfirmPassword));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        // The mismatch text appears only after an attempt; null and empty strings count as
        // different here.
        if (Password != ConfirmPassword && WasFormValidated)
        {
            builder.OpenElement(97, "p");
            builder.AddAttribute(98, "class", "text-danger offset-3 p-0");
            builder.AddContent(99, Translation?.Mapper.GetValueOrDefault("setup.passwordsMustMatch"));
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(101, "div");
        builder.AddAttribute(102, "class", "row mb-3 offset-3");
        builder.OpenElement(103, "div");
        builder.AddAttribute(104, "class", "col-5 p-0");
        // A raw markup checkbox that calls the page script showPassword() directly in the browser,
        // outside Blazor event handling.
        builder.AddMarkupContent(105, "<input type=\"checkbox\" onclick=\"showPassword()\" id=\"showPass\">");
        builder.OpenElement(106, "label");
        builder.AddAttribute(107, "for", "showPass");
        builder.AddContent(108, Translation?.Mapper.GetValueOrDefault("showPassword"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(110, "div");
        builder.AddAttribute(111, "class", "col-5 offset-3 ps-2");
        builder.OpenElement(112, "p");
        builder.AddAttribute(113, "class", "text-danger");
        // Shows the last ErrorMessage from initialization or from any add attempt.
        builder.AddContent(114, ErrorMessage);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(116, "div");
        builder.AddAttribute(117, "class", "row offset-3 mb-3");
        builder.OpenElement(118, "button");
        builder.AddAttribute(119, "class", "col-5 btn btn-reports");
        builder.AddAttribute(120, "style", "width: 300px;");
        // Add button; AddAdmin validates the form before calling AddDbAdmin.
        builder.AddAttribute(121, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddAdmin));
        builder.AddContent(122, Translation?.Mapper.GetValueOrDefault("setup.addAdminTitle"));
        builder.CloseElement();
        builder.CloseElement();
    }
}
