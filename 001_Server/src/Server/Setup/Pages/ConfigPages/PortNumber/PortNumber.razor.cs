/*
 * Lets the setup user choose the port the server listens on and, on Windows, optionally open that
 * port in the Windows firewall. On initialization, when the setup database provider is ready, it
 * loads English translations and the stored web.host.portNumber value. The rendered form binds a
 * text box to PortInput and two radio buttons to _setFirewall. OnOk commits the port through a
 * SettingsFileUpdater, then runs the elevated netsh commands if the firewall option was chosen. It
 * returns to the index page only when no error message was produced.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Server.Setup.DatabaseConnectionHandling;
using Oblatix.ManicTime.Server.Setup.Pages.Layouts;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.SystemInformation;

namespace Oblatix.ManicTime.Server.Setup.Pages.ConfigPages.PortNumber;

/// <summary>
/// Page for setting the port number for the ManicTime server.
/// </summary>
[Route("/portNumber")]
public class PortNumber : ComponentBase
{
    /// <summary>
    /// Default shown until the stored setting is loaded, and kept whenever the stored value does
    /// not parse as an integer.
    /// </summary>
    private string _portInput = "8080";

    private string PortInput
    {
        get => _portInput;
        // Assignments that int.TryParse rejects are dropped and the previous value stays, so
        // "9090" is stored while "80a" or null leaves the old text in place. Both the settings
        // load and the input binder go through this setter.
        set
        {
            if (int.TryParse(value, out _))
            {
                _portInput = value;
            }
        }
    }

    [Inject]
    public NavigationManager NavigationManager { get; set; } = null!;

    [Inject] public ISetupDatabaseServiceProvider SetupDatabaseServiceProvider { get; set; } = null!;

    [Inject]
    public ILogger<PortNumber> Logger { get; set; } = null!;

    [Inject]
    public TranslationService TranslationService { get; set; } = null!;

    [Inject]
    public SettingsFileUpdater SettingsFileUpdater { get; set; } = null!;

    /// <summary>
    /// Null until OnInitializedAsync loads it; every lookup uses ?. so the page renders with empty
    /// text in the meantime.
    /// </summary>
    public Translation? Translation;

    public bool IsLoading;
    public string? ErrorMessage;
    /// <summary>
    /// Starts false to match the "no" radio button, which is rendered checked.
    /// </summary>
    private bool _setFirewall;

    protected override async Task OnInitializedAsync()
    {
        // Without an initialized setup database the page keeps the default port and has no
        // translation, and IsLoading is never set.
        if (!SetupDatabaseServiceProvider.IsInitialized)
        {
            return;
        }

        IsLoading = true;

        // Re-renders so the loading state shows before the translation and settings are awaited.
        await InvokeAsync(StateHasChanged);

        Translation = await TranslationService.GetTranslationWithoutInvoice("en", CancellationToken.None);

        // A missing key yields null, which the setter rejects, so the default "8080" remains.
        PortInput = SettingsFileUpdater.GetSnapshot().Get<string>("web.host.portNumber")!;

        IsLoading = false;

        await base.OnInitializedAsync();
    }

    private void OnChange(ChangeEventArgs args)
    {
        if (args.Value != null)
        {
            // Only the radio whose value is "yes" turns the option on; any other value, including
            // "no", turns it off.
            _setFirewall = args.Value.ToString() == "yes";
        }
    }

    private void SetFirewall(string portNumber, string description = "ManicTimeServer", string protocol = "TCP")
    {
        try
        {
            // The delete runs first and cmd's & runs the add whatever the delete's result, so each
            // run replaces the inbound allow rule named after description rather than adding
            // another one beside it.
            string addRule = $@"netsh advfirewall firewall delete rule name=""{description}"" " +
                             $@"& netsh advfirewall firewall add rule " +
                             $"name={description} protocol={protocol} dir=in localport={portNumber} action=allow";
            ExecuteCmdCommand(addRule);
        }
        catch (Exception exception)
        {
            // An ErrorMessage set here is what makes OnOk stay on the page instead of navigating.
            ErrorMessage = Translation?.Mapper.GetValueOrDefault("setup.errorSettingFirewall");
            Logger.LogError(exception, exception.Message);
        }
    }

    public static void ExecuteCmdCommand(string command, string workingDir = "", Process? process = null)
    {
        // A caller-supplied process is started as is. The default uses shell execution because the
        // runas verb, which asks Windows for elevation, requires UseShellExecute. /K runs the
        // command in a shell, and the appended & exit closes that shell afterwards.
        process ??= new Process
        {
            StartInfo = new ProcessStartInfo
            {
                WindowStyle = ProcessWindowStyle.Hidden,
                FileName = "cmd.exe",
                UseShellExecute = true,
                Verb = "runas",
                Arguments = " /K " + command + " & exit",
                WorkingDirectory = workingDir
            }
        };

        process.Start();
        // Blocks the calling thread until cmd exits, so OnOk does not continue until the firewall
        // commands have finished.
        process.WaitForExit();
    }

    private async Task OnOk()
    {
        IsLoading = true;
        await InvokeAsync(StateHasChanged);

        try
        {
            // The updater is disposed when the try block ends, after the commit.
            using var updater = await SettingsFileUpdater.GetUpdaterAsync(CancellationToken.None);

            // PortInput has already passed the setter's integer check, so only parseable text
            // reaches the settings file.
            updater.Update("web.host.portNumber", PortInput);
            await updater.CommitAsync(CancellationToken.None);

            // Cleared before the firewall step so that only an error from this attempt can block
            // navigation.
            ErrorMessage = null;
            if (_setFirewall)
            {
                SetFirewall(PortInput);
            }

            // Exceptions from the settings update are not caught here; they leave ErrorMessage
            // unchanged, and the finally still resets IsLoading.
            if (string.IsNullOrEmpty(ErrorMessage))
            {
                NavigationManager.NavigateTo(Urls.Index());
            }
        }
        finally
        {
            IsLoading = false;
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The numbers passed to the builder are sequence numbers Blazor uses to diff renders, so
        // each element's number must stay constant between renders.
        builder.OpenComponent<SettingsLayout>(0);
        builder.AddAttribute(1, "Title", Translation?.Mapper.GetValueOrDefault("setup.portTitle"));
        builder.AddAttribute(2, "OnOk", (Func<Task>)OnOk);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(4, "p");
            content.AddAttribute(5, "style", "margin-top: 20px;");
            content.AddContent(6,
                Translation?.Mapper.GetValueOrDefault("setup.portDescription") + " " +
                Translation?.Mapper.GetValueOrDefault("setup.firewallDescription"));
            content.CloseElement();

            content.OpenElement(8, "label");
            content.AddAttribute(9, "for", "portNumberInput");
            content.AddContent(10, Translation?.Mapper.GetValueOrDefault("setup.portNumber"));
            content.AddContent(11, ":");
            content.CloseElement();

            content.OpenElement(13, "input");
            content.AddAttribute(14, "class", "form-control settings-input ps-2");
            content.AddAttribute(15, "type", "text");
            content.AddAttribute(16, "placeholder", "8080");
            content.AddAttribute(17, "id", "portNumberInput");
            content.AddAttribute(18, "value", BindConverter.FormatValue(PortInput));
            // Two-way binding: the value attribute shows PortInput and the onchange binder writes
            // back through the validating setter.
            content.AddAttribute(19, "onchange", EventCallback.Factory.CreateBinder(this, value => PortInput = value!, PortInput));
            content.SetUpdatesAttributeName("value");
            content.CloseElement();

            content.AddMarkupContent(20, "<br>\r\n<br>");

            // The firewall choice is rendered only on Windows, so elsewhere _setFirewall stays
            // false and OnOk never runs netsh.
            if (SystemInfo.Current.IsWindows())
            {
                content.OpenElement(21, "p");
                content.AddAttribute(22, "style", "margin-top: 20px");
                content.AddContent(23, Translation?.Mapper.GetValueOrDefault("setup.windowsFirewallDescription"));
                content.CloseElement();

                content.OpenElement(25, "div");
                content.AddAttribute(26, "class", "ms-4");

                content.OpenElement(27, "input");
                content.AddAttribute(28, "type", "radio");
                content.AddAttribute(29, "id", "yes");
                content.AddAttribute(30, "name", "configureFirewall");
                content.AddAttribute(31, "value", "yes");
                content.AddAttribute(32, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnChange));
                content.CloseElement();

                content.OpenElement(34, "label");
                content.AddAttribute(35, "for", "yes");
                content.OpenElement(36, "b");
                content.AddContent(37, Translation?.Mapper.GetValueOrDefault("setup.configureFirewallOption"));
                content.CloseElement();
                content.CloseElement();

                content.AddMarkupContent(38, "<br>");

                content.OpenElement(39, "input");
                content.AddAttribute(40, "type", "radio");
                content.AddAttribute(41, "id", "no");
                content.AddAttribute(42, "name", "configureFirewall");
                content.AddAttribute(43, "value", "no");
                content.AddAttribute(44, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnChange));
                // Checked by default to agree with the initial _setFirewall value of false.
                content.AddAttribute(45, "checked");
                content.CloseElement();

                content.OpenElement(47, "label");
                content.AddAttribute(48, "for", "no");
                content.OpenElement(49, "b");
                content.AddContent(50, Translation?.Mapper.GetValueOrDefault("setup.dontConfigureFirewallOption"));
                content.CloseElement();
                content.CloseElement();

                content.CloseElement();
            }

            content.OpenElement(51, "p");
            content.AddAttribute(52, "class", "mt-3 mb-0");
            content.AddContent(53, Translation?.Mapper.GetValueOrDefault("setup.assignedPortWarning"));
            content.CloseElement();

            content.OpenElement(55, "p");
            content.AddAttribute(56, "class", "text-danger");
            // Shows the firewall error text, or nothing while ErrorMessage is null.
            content.AddContent(57, ErrorMessage);
            content.CloseElement();
        }));
        builder.CloseComponent();
    }
}
