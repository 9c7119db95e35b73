/*
 * Renders a setup page where the web authentication type is chosen between Windows users and
 * ManicTime server users, and saves that choice to the settings file. On load it reads the current
 * type from a settings snapshot and sets the radio selection. Each radio change updates
 * AuthenticationType. Pressing OK writes that value through an updater, commits it, and returns to
 * the index page. IsLoading drives the layout's busy state around both the load and the save.
 */
using Oblatix.ManicTime.Server.Setup.DatabaseConnectionHandling;
using Oblatix.ManicTime.Server.Setup.Pages.Layouts;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Setup.Pages.ConfigPages.Authentication;

[Route("/authentication")]
public class Authentication : ComponentBase
{
    [Inject] public NavigationManager NavigationManager { get; set; } = null!;
    [Inject] public ISetupDatabaseServiceProvider SetupDatabaseServiceProvider { get; set; } = null!;
    [Inject] public ILogger<Authentication> Logger { get; set; } = null!;
    [Inject] public TranslationService TranslationService { get; set; } = null!;
    [Inject] public SettingsFileUpdater SettingsFileUpdater { get; set; } = null!;
    public Translation? Translation;

    public bool IsWindows;
    public string? AuthenticationType;
    public bool IsLoading;

    protected override async Task OnInitializedAsync()
    {
        // When the provider isn't initialized, nothing loads: Translation stays null and the
        // fields keep their defaults, so IsWindows is false.
        if (!SetupDatabaseServiceProvider.IsInitialized) return;

        IsLoading = true;
        // Renders the busy state before the awaited loads begin.
        await InvokeAsync(StateHasChanged);

        try
        {
            Translation = await TranslationService.GetTranslationWithoutInvoice("en", CancellationToken.None);

            var snapshot = SettingsFileUpdater.GetSnapshot();

            // A missing key or a non-string value counts as Windows, as does "Windows" itself; any
            // other stored string, such as "ManicTime", gives false.
            IsWindows = snapshot.Get<string>("web.authentication.type") is not { } type || type == "Windows";
            AuthenticationType = !IsWindows ? "ManicTime" : "Windows";

            await base.OnInitializedAsync();
        }
        catch (Exception e)
        {
            // Failures are only logged, and the finally block still clears IsLoading so the page
            // doesn't stay busy.
            Logger.LogError(e, e.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Both radios share this handler and send their value string, "Windows" or "ManicTime"; a null
    /// value leaves the previous choice in place.
    /// </summary>
    private void OnChange(ChangeEventArgs args)
    {
        if (args.Value is not null)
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
            using var updater = await SettingsFileUpdater.GetUpdaterAsync();
            // Windows is written as null, which loads back as Windows under the missing-key rule
            // in OnInitializedAsync.
            updater.Update("web.authentication.type", AuthenticationType == "Windows" ? null : AuthenticationType);
            await updater.CommitAsync();

            // Navigation happens only after CommitAsync succeeds, so a failed save keeps the user
            // on this page.
            NavigationManager.NavigateTo(Urls.Index(), false);
        }
        catch (Exception e)
        {
            Logger.LogError(e, e.Message);
            // IsLoading is reset only on failure, so the page becomes usable again; on success it
            // stays busy while navigating away.
            IsLoading = false;
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SettingsLayout>(0);
        builder.AddAttribute(1, "Title", Translation?.Mapper.GetValueOrDefault("setup.authTitle"));
        builder.AddAttribute(2, "OnOk", new Func<Task>(OnOk));
        builder.AddAttribute(3, "AllowOnEnter", false);
        builder.AddAttribute(4, "IsLoading", IsLoading);
        // Lets SettingsLayout set IsLoading on this component through two-way binding.
        builder.AddAttribute(5, "IsLoadingChanged", EventCallback.Factory.Create<bool>(this, value => { IsLoading = value; }));
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(7, "input");
            content.AddAttribute(8, "type", "radio");
            content.AddAttribute(9, "id", "windowsUsers");
            // Both inputs share this name, which makes them one exclusive radio group.
            content.AddAttribute(10, "name", "configureFirewall");
            content.AddAttribute(11, "value", "Windows");
            content.AddAttribute(12, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnChange));
            // The checked state comes from IsWindows, which is set only at load; later clicks
            // change only AuthenticationType.
            content.AddAttribute(13, "checked", IsWindows);
            content.CloseElement();
            content.AddMarkupContent(14, "\r\n    ");
            content.OpenElement(15, "label");
            content.AddAttribute(16, "for", "windowsUsers");
            content.OpenElement(17, "b");
            content.AddContent(18, Translation?.Mapper.GetValueOrDefault("setup.windowsUsers"));
            content.CloseElement();
            content.CloseElement();
            content.AddMarkupContent(19, "\r\n    <br>\r\n    ");
            content.OpenElement(20, "p");
            content.AddAttribute(21, "class", "px-3");
            content.AddContent(22, Translation?.Mapper.GetValueOrDefault("setup.windowsUsersDescription"));
            content.CloseElement();
            content.AddMarkupContent(23, "\r\n    <br>\r\n    ");
            content.OpenElement(24, "input");
            content.AddAttribute(25, "type", "radio");
            content.AddAttribute(26, "id", "manictimeUsers");
            content.AddAttribute(27, "name", "configureFirewall");
            content.AddAttribute(28, "value", "ManicTime");
            content.AddAttribute(29, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnChange));
            content.AddAttribute(30, "checked", !IsWindows);
            content.CloseElement();
            content.AddMarkupContent(31, "\r\n    ");
            content.OpenElement(32, "label");
            content.AddAttribute(33, "for", "manictimeUsers");
            content.OpenElement(34, "b");
            content.AddContent(35, Translation?.Mapper.GetValueOrDefault("setup.manicTimeServerUsers"));
            content.CloseElement();
            content.CloseElement();
            content.AddMarkupContent(36, "\r\n    <br>\r\n    ");
            content.OpenElement(37, "p");
            content.AddAttribute(38, "class", "px-3");
            content.AddContent(39, Translation?.Mapper.GetValueOrDefault("setup.manicTimeServerUsersDescription"));
            content.CloseElement();
        }));
        builder.CloseComponent();
    }
}
