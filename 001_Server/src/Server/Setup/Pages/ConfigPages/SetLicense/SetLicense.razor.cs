/*
 * Provides the setup page for choosing between a trial and a professional license, and the summary
 * card that reports the current license. When the setup database is initialized, the page reads
 * the current license through LicenseReader and prefills name and key. On OK it writes either the
 * trial input or a professional input through LicenseWriter, then returns to the index page. Name
 * and key are required only for the professional choice, and failed validation gives empty fields
 * a red border. The summary resolves the same reader to pick its header text, an HTML description
 * and whether its change button is disabled.
 */
using System.Text;
using Oblatix.ManicTime.Server.Licensing;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Server.Setup.DatabaseConnectionHandling;
using Oblatix.ManicTime.Server.Setup.ErrorMessageHandling;
using Oblatix.ManicTime.Server.Setup.Pages.Layouts;
using Oblatix.ManicTime.Server.TranslationServices;

namespace Oblatix.ManicTime.Server.Setup.Pages.ConfigPages.SetLicense;

/// <summary>
/// Page for setting the license and name.
/// </summary>
[Route("/license")]
public class SetLicense : ComponentBase
{
    [Inject] public NavigationManager NavigationManager { get; set; } = null!;

    [Inject] public ISetupDatabaseServiceProvider SetupDatabaseServiceProvider { get; set; } = null!;

    [Inject] public ILogger<SetLicense> Logger { get; set; } = null!;

    [Inject] public TranslationService TranslationService { get; set; } = null!;

    public Translation? Translation;

    /// <summary>
    /// Stays false until the first OK press with the license option selected, so empty fields are
    /// not marked red before the user has tried to submit.
    /// </summary>
    public bool WasFormValidated;
    public bool IsLoading;
    public string? ErrorMessage;
    public string Name = "";
    public string LicenseKey = "";

    private License? _license;
    /// <summary>
    /// Starts false, so without an initialized setup database the license option is preselected.
    /// </summary>
    public bool IsTrial;
    protected override async Task OnInitializedAsync()
    {
        IsLoading = true;
        await InvokeAsync(StateHasChanged);

        try
        {
            Translation = await TranslationService.GetTranslationWithoutInvoice("en", CancellationToken.None);

            if (SetupDatabaseServiceProvider.IsInitialized)
            {
                // LicenseReader is resolved from the setup database provider, so it is requested
                // only once IsInitialized is true.
                _license = SetupDatabaseServiceProvider.GetRequiredService<LicenseReader>().GetCurrent();
                Name = _license?.Input.Name ?? "";
                LicenseKey = _license?.Input.Key ?? "";
                // A missing license counts as trial, so a first-time setup shows the trial option
                // checked and the text fields disabled.
                IsTrial = _license == null || _license.Input.Type == LicenseInput.Trial.Type;
            }

            await base.OnInitializedAsync();
        }
        catch (Exception e)
        {
            // Any failure, including the translation load, ends here; Translation may still be
            // null when the helper builds the message.
            ErrorMessage = ErrorMessageHelper.GetMessage(e, Translation);
            Logger.LogError(e, e.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void OnChange(ChangeEventArgs args)
    {
        if (args.Value != null)
        {
            // The trial radio's value is the trial type's string, so selecting it sets IsTrial;
            // any other value, such as the license radio's "License", clears it.
            IsTrial = args.Value.ToString() == LicenseInput.Trial.Type.ToString();
        }
    }

    private async Task OnOk()
    {
        // Trial submissions skip validation. For the license option, IsFormValid also marks the
        // form as validated, so the next render highlights any empty field.
        if (!IsTrial && !IsFormValid())
        {
            return;
        }

        IsLoading = true;
        // Empty rather than null clears any previous error text while the write runs.
        ErrorMessage = string.Empty;
        await InvokeAsync(StateHasChanged);

        // When the setup database is not initialized nothing is written and the page stays where
        // it is.
        if (SetupDatabaseServiceProvider.IsInitialized)
        {
            try
            {
                // Name and key are passed only for the professional input; the trial input ignores
                // whatever the fields hold.
                var licenseInput = IsTrial ? LicenseInput.Trial : LicenseInput.Professional(Name, LicenseKey);

                await SetupDatabaseServiceProvider.GetRequiredService<LicenseWriter>().WriteAsync(licenseInput);

                // Navigation happens only after WriteAsync completes without throwing; on failure
                // the error is shown and the user stays on the page.
                NavigationManager.NavigateTo(Urls.Index());
            }
            catch (Exception e)
            {
                ErrorMessage = ErrorMessageHelper.GetMessage(e, Translation);
                Logger.LogError(e, e.Message);
            }
            finally
            {
                IsLoading = false;
            }
        }
    }

    private bool IsFormValid()
    {
        WasFormValidated = true;
        // Both fields must be non-empty; whitespace-only text passes this check.
        return !string.IsNullOrEmpty(Name) && !string.IsNullOrEmpty(LicenseKey);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SettingsLayout>(0);
        builder.AddAttribute(1, "Title", Translation?.Mapper.GetValueOrDefault("setup.setLicense"));
        builder.AddAttribute(2, "OnOk", (Func<Task>)OnOk);
        // IsLoading and IsLoadingChanged give SettingsLayout a two-way binding, so the layout can
        // show the loading state and write a new value back.
        builder.AddAttribute(3, "IsLoading", IsLoading);
        builder.AddAttribute(4, "IsLoadingChanged", EventCallback.Factory.Create<bool>(this, value => IsLoading = value));
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(content =>
        {
            var inputStyle = "max-width: 73%;";
            var invalidInputStyle = "max-width: 73%; border-color: red;";

            content.OpenElement(6, "input");
            content.AddAttribute(7, "type", "radio");
            content.AddAttribute(8, "id", "trial");
            content.AddAttribute(9, "name", "licenseType");
            content.AddAttribute(10, "value", LicenseInput.Trial.Type.ToString());
            content.AddAttribute(11, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnChange));
            // Both radios take checked from IsTrial, so the selection follows the state loaded in
            // OnInitializedAsync.
            content.AddAttribute(12, "checked", IsTrial);
            content.CloseElement();

            content.OpenElement(14, "label");
            content.AddAttribute(15, "for", "trial");
            content.AddContent(16, Translation?.Mapper.GetValueOrDefault("administration.deployment.trial"));
            content.CloseElement();

            content.AddMarkupContent(17, "<br>");

            content.OpenElement(18, "input");
            content.AddAttribute(19, "type", "radio");
            content.AddAttribute(20, "id", "license");
            content.AddAttribute(21, "name", "licenseType");
            content.AddAttribute(22, "value", "License");
            content.AddAttribute(23, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnChange));
            content.AddAttribute(24, "checked", !IsTrial);
            content.CloseElement();

            content.OpenElement(26, "label");
            content.AddAttribute(27, "for", "license");
            content.AddContent(28, Translation?.Mapper.GetValueOrDefault("administration.deployment.license"));
            content.CloseElement();

            content.AddMarkupContent(29, "<br>");

            content.OpenElement(30, "div");
            content.AddAttribute(31, "class", "mb-2 row align-items-center");
            content.OpenElement(32, "label");
            content.AddAttribute(33, "for", "name");
            content.AddAttribute(34, "class", "me-2 text-end col-3");
            content.AddContent(35, Translation?.Mapper.GetValueOrDefault("name"));
            content.CloseElement();
            content.OpenElement(37, "input");
            content.AddAttribute(38, "type", "text");
            content.AddAttribute(39, "id", "name");
            content.AddAttribute(40, "class", "settings-input form-control");
            // Fields are disabled for trial, matching OnOk, which ignores them in that case.
            content.AddAttribute(41, "disabled", IsTrial);
            // The border turns red only when the field is empty, a submit was attempted and the
            // license option is selected. Switching to trial clears the highlight without
            // resetting WasFormValidated.
            content.AddAttribute(42, "style",
                string.IsNullOrEmpty(Name) && WasFormValidated && !IsTrial ? invalidInputStyle : inputStyle);
            content.AddAttribute(43, "value", BindConverter.FormatValue(Name));
            // The binder writes the typed text back into Name on change, and
            // SetUpdatesAttributeName keeps Blazor's view of the value attribute in step with the
            // browser's edit.
            content.AddAttribute(44, "onchange", EventCallback.Factory.CreateBinder(this, value => Name = value!, Name));
            content.SetUpdatesAttributeName("value");
            content.CloseElement();
            content.CloseElement();

            content.OpenElement(46, "div");
            content.AddAttribute(47, "class", "row align-items-center");
            content.OpenElement(48, "label");
            content.AddAttribute(49, "for", "licenseKey");
            content.AddAttribute(50, "class", "me-2 text-end col-3");
            content.AddContent(51, Translation?.Mapper.GetValueOrDefault("administration.deployment.licenseKey"));
            content.CloseElement();
            content.OpenElement(53, "input");
            content.AddAttribute(54, "type", "text");
            content.AddAttribute(55, "id", "licenseKey");
            content.AddAttribute(56, "class", "settings-input form-control");
            content.AddAttribute(57, "disabled", IsTrial);
            content.AddAttribute(58, "style",
                string.IsNullOrEmpty(LicenseKey) && WasFormValidated && !IsTrial ? invalidInputStyle : inputStyle);
            content.AddAttribute(59, "value", BindConverter.FormatValue(LicenseKey));
            content.AddAttribute(60, "onchange", EventCallback.Factory.CreateBinder(this, value => LicenseKey = value!, LicenseKey));
            content.SetUpdatesAttributeName("value");
            content.CloseElement();
            content.CloseElement();

            content.OpenElement(62, "div");
            content.AddAttribute(63, "class", "col-5 offset-3 ps-2");
            content.OpenElement(64, "p");
            content.AddAttribute(65, "class", "text-danger");
            // Holds either the load error or the save error, whichever was set last.
            content.AddContent(66, ErrorMessage);
            content.CloseElement();
            content.CloseElement();
        }));
        builder.CloseComponent();
    }
}


/// <summary>
/// Config summary for the license.
/// </summary>
public class SetLicenseConfigSummary : IConfigSummary
{
    private readonly TranslationService _translationService;
    private readonly ISetupDatabaseServiceProvider _setupDatabaseServiceProvider;

    public SetLicenseConfigSummary(
        TranslationService translationService,
        ISetupDatabaseServiceProvider setupDatabaseServiceProvider)
    {
        _translationService = translationService;
        _setupDatabaseServiceProvider = setupDatabaseServiceProvider;
    }

    /// <summary>
    /// Get view model.
    /// </summary>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public async Task<ConfigSummaryViewModel> GetViewModelAsync(CancellationToken cancellationToken)
    {
        var translation = await _translationService.GetTranslationWithoutInvoice(
            "en",
            cancellationToken);

        // A null license is handled by each of the choices that follow.
        var license = _setupDatabaseServiceProvider.GetRequiredService<LicenseReader>().GetCurrent();

        var configurationHeaderText = translation.Mapper.GetValueOrDefault("setup.licenseTitle");

        // Three outcomes: no license gives the no-license text, the trial type gives the trial
        // text, and any other type gives the professional text.
        var configText = license == null
            ? translation.Mapper.GetValueOrDefault("setup.noLicense")
            : license.Input.Type == LicenseInput.Trial.Type
                ? translation.Mapper.GetValueOrDefault(
                    "administration.license.trialLicense")
                : translation.Mapper.GetValueOrDefault("administration.license.professionalLicense");

        var descriptionText = GetDescription(translation, license);

        var action = (NavigationManager nm) => { nm.NavigateTo(Urls.License()); };

        var buttonText = translation.Mapper.GetValueOrDefault("setup.licenseButtonText");

        // The change button is enabled only for a non-trial license, so it is disabled when the
        // license is missing or a trial.
        var isButtonDisabled = license == null || license.Input.Type == LicenseInput.Trial.Type;

        return new ConfigSummaryViewModel(
            configurationHeaderText,
            configText,
            descriptionText,
            action,
            buttonText,
            isButtonDisabled
        );
    }

    /// <summary>
    /// Returns an HTML fragment with one bold labelled entry per available value: name,
    /// free-upgrade expiry and quantity, each skipped when its value is null. With no license every
    /// condition is false and the result is an empty string.
    /// </summary>
    private string GetDescription(Translation translation, License? license)
    {
        var stringBuilder = new StringBuilder();

        if (license?.Input.Name != null)
        {
            stringBuilder.Append(translation.Mapper.GetValueOrDefault("name"));
            stringBuilder.Append(": ");
            stringBuilder.Append("<b>");
            stringBuilder.Append(license.Input.Name);
            stringBuilder.Append("</b>");
            stringBuilder.Append("<br/>");
        }

        if (license?.Data.FreeUpgradeExpirationDate != null)
        {
            stringBuilder.Append(translation.Mapper.GetValueOrDefault("administration.license.freeUpgradeExpirationDate"));
            stringBuilder.Append(": ");
            stringBuilder.Append("<b>");
            // The format gives the full weekday name, full month name, two-digit day and
            // four-digit year.
            stringBuilder.Append(license.Data.FreeUpgradeExpirationDate.Value.ToString("dddd, MMMM dd yyyy"));
            stringBuilder.Append("</b>");
            stringBuilder.Append("<br/>");
        }

        // Quantity is the last entry, so it gets no trailing line break.
        if (license?.Data.Quantity != null)
        {
            stringBuilder.Append(translation.Mapper.GetValueOrDefault("administration.license.quantity"));
            stringBuilder.Append(": ");
            stringBuilder.Append("<b>");
            stringBuilder.Append(license.Data.Quantity.Value.ToString());
            stringBuilder.Append("</b>");
        }

        return stringBuilder.ToString();
    }
}
