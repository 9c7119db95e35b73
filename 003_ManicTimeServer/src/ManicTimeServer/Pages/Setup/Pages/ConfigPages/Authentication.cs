/*
 * Lets the operator choose how web users sign in, either with Windows accounts or with accounts
 * the server manages, and saves the choice under the settings key web.authentication.type. On
 * initialization it reads that key from a settings snapshot to decide which radio button starts
 * checked. Each radio change updates AuthenticationType, and OK writes the value through an
 * updater, commits it and navigates to the index page. Windows is stored as an absent key, so a
 * missing value and the literal "Windows" both read back as Windows.
 */
using Oblatix.ManicTime.Server.Setup.DatabaseConnectionHandling;
using Oblatix.ManicTime.Server.Setup.DatabaseHandling;
using Oblatix.ManicTime.Server.Setup.Pages.Layouts;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Setup.Pages.ConfigPages.Authentication;

[Route("/authentication")]
public class Authentication : ComponentBase
{
    [Inject]
    public required NavigationManager NavigationManager { get; set; }
    [Inject]
    public required ISetupDatabaseServiceProvider SetupDatabaseServiceProvider { get; set; }

    [Inject]
    public required ILogger<Authentication> Logger { get; set; }

    [Inject]
    public required TranslationService TranslationService { get; set; }
    [Inject]
    public required SettingsFileUpdater SettingsFileUpdater { get; set; }

    public Translation? Translation;

    public bool IsWindows;
    public string? AuthenticationType;

    public bool IsLoading;

    protected override async Task OnInitializedAsync()
    {
        // If the database provider is not initialized, nothing is loaded and the fields keep their
        // defaults: IsWindows is false, so the second radio renders checked, and
        // AuthenticationType stays null.
        if (SetupDatabaseServiceProvider.IsInitialized == false)
        {
            return;
        }

        IsLoading = true;
        // Renders the loading state before the awaited translation and settings reads begin.
        await InvokeAsync(StateHasChanged);
        try
        {
            Translation = await TranslationService.GetTranslationWithoutInvoice("en", CancellationToken.None);

            var authenticationType = SettingsFileUpdater.GetSnapshot().Get<string>("web.authentication.type");
            // A null value means the key is absent, which is how OnOk stores Windows. For example,
            // null gives IsWindows true, while "ManicTime" or any other string gives false.
            IsWindows = authenticationType == null || authenticationType == "Windows";
            // Normalizes the selection to one of the two radio values, so any stored string other
            // than "Windows" becomes the non-Windows option.
            AuthenticationType = !IsWindows ? "ManicTime" : "Windows";
            await base.OnInitializedAsync();
        }
        catch (Exception ex)
        {
#pragma warning disable CA1848
            // The page then renders with whatever was assigned before the failure; if Translation
            // is still null, every translated label renders empty.
            Logger.LogError(ex, ex.Message);
#pragma warning restore CA1848
        }
        finally
        {
            // Runs on both success and failure, so the form never stays stuck in the loading state
            // after initialization.
            IsLoading = false;
        }
    }

    /// <summary>
    /// Both radios share this handler, and args.Value carries the value attribute of the clicked
    /// input.
    /// </summary>
    private void OnChange(ChangeEventArgs args)
    {
        if (args.Value != null)
        {
            AuthenticationType = args.Value.ToString();
        }
    }

    private async Task OnOk()
    {
        IsLoading = true;
        await InvokeAsync(StateHasChanged);
        try
        {
            // The using declaration disposes the updater after the commit, or when an exception
            // leaves the try block.
            using var updater = await SettingsFileUpdater.GetUpdaterAsync(CancellationToken.None);
            // Maps Windows to null so that RemoveIfNull deletes the key, which matches the
            // null-means-Windows rule in OnInitializedAsync.
            updater.Update("web.authentication.type",
                AuthenticationType == "Windows" ? null : AuthenticationType, UpdateOptions.RemoveIfNull);
            await updater.CommitAsync(CancellationToken.None);
            // Navigation happens only after a successful commit, and IsLoading is left set on this
            // path.
            NavigationManager.NavigateTo(Urls.Index());
        }
        catch (Exception ex)
        {
#pragma warning disable CA1848
            Logger.LogError(ex, ex.Message);
#pragma warning restore CA1848
            // IsLoading is reset only on failure, so the form becomes usable again and the
            // operator can retry.
            IsLoading = false;
        }
    }

    /// <summary>
    /// The builder's sequence numbers identify each call site for the renderer's diff, so keep them
    /// unique and increasing when adding or moving elements.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<SettingsLayout>(0);
        __builder.AddAttribute(1, "Title", Translation?.Mapper.GetValueOrDefault("setup.authTitle"));
        __builder.AddAttribute(2, "OnOk", (Func<Task>)OnOk);
        __builder.AddAttribute(3, "AllowOnEnter", false);
        __builder.AddAttribute(4, "IsLoading", IsLoading);
        // Lets the layout write IsLoading back to this component through a two-way binding.
        __builder.AddAttribute(5, "IsLoadingChanged", EventCallback.Factory.Create<bool>(this, (value) =>
        {
            IsLoading = value;
        }));
        __builder.AddAttribute(6, "ChildContent", (RenderFragment)((__builder7) =>
        {
            __builder7.OpenElement(7, "input");
            __builder7.AddAttribute(8, "type", "radio");
            __builder7.AddAttribute(9, "id", "windowsUsers");
            // Both inputs share the same name, so the browser treats them as one radio group where
            // only one can be checked.
            __builder7.AddAttribute(10, "name", "configureFirewall");
            __builder7.AddAttribute(11, "value", "Windows");
            __builder7.AddAttribute(12, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnChange));
            // The checked state follows IsWindows, which is set only during initialization;
            // OnChange updates AuthenticationType but not IsWindows.
            __builder7.AddAttribute(13, "checked", IsWindows);
            __builder7.CloseElement();
            __builder7.AddMarkupContent(14, "\r\n    ");
            __builder7.OpenElement(15, "label");
            __builder7.AddAttribute(16, "for", "windowsUsers");
            __builder7.OpenElement(17, "b");
            __builder7.AddContent(18, Translation?.Mapper.GetValueOrDefault("setup.windowsUsers"));
            __builder7.CloseElement();
            __builder7.CloseElement();
            __builder7.AddMarkupContent(19, "\r\n    <br>\r\n    ");
            __builder7.OpenElement(20, "p");
            __builder7.AddAttribute(21, "class", "px-3");
            __builder7.AddContent(22, Translation?.Mapper.GetValueOrDefault("setup.windowsUsersDescription"));
            __builder7.CloseElement();
            __builder7.AddMarkupContent(23, "\r\n    <br>\r\n    ");
            __builder7.OpenElement(24, "input");
            __builder7.AddAttribute(25, "type", "radio");
            __builder7.AddAttribute(26, "id", "manictimeUsers");
            __builder7.AddAttribute(27, "name", "configureFirewall");
            __builder7.AddAttribute(28, "value", "ManicTime");
            __builder7.AddAttribute(29, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnChange));
            __builder7.AddAttribute(30, "checked", !IsWindows);
            __builder7.CloseElement();
            __builder7.AddMarkupContent(31, "\r\n    ");
            __builder7.OpenElement(32, "label");
            __builder7.AddAttribute(33, "for", "manictimeUsers");
            __builder7.OpenElement(34, "b");
            __builder7.AddContent(35, Translation?.Mapper.GetValueOrDefault("setup.manicTimeServerUsers"));
            __builder7.CloseElement();
            __builder7.CloseElement();
            __builder7.AddMarkupContent(36, "\r\n    <br>\r\n    ");
            __builder7.OpenElement(37, "p");
            __builder7.AddAttribute(38, "class", "px-3");
            __builder7.AddContent(39, Translation?.Mapper.GetValueOrDefault("setup.manicTimeServerUsersDescription"));
            __builder7.CloseElement();
        }));
        __builder.CloseComponent();
    }
}
