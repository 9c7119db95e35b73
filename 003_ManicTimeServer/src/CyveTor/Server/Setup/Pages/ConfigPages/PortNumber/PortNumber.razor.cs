/*
 * Setup page where the user picks the web host port, saves it to the settings file under
 * "web.host.portNumber" and can open that port in the Windows firewall. The stored port is loaded
 * only once the setup database provider is initialized. OnChange records the firewall choice. OnOk
 * commits the port, then calls SetFirewall, which builds a netsh command line for
 * ExecuteCmdCommand. ErrorMessage links the two steps: OnOk clears it, SetFirewall sets it on
 * failure, and a non-empty value keeps the user on the page.
 */
using Oblatix.ManicTime.Server.TranslationServices;
using System.Diagnostics;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Setup.DatabaseConnectionHandling;
using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using Oblatix.ManicTime.Shared.SystemInformation;

namespace Oblatix.ManicTime.Server.Setup.Pages.ConfigPages.PortNumber
{
    public partial class PortNumber : ComponentBase
    {
        // Translation
        public Translation? Translation;
        
        // Injected Services
        [Inject] public NavigationManager NavigationManager { get; set; } = null!;
        [Inject] public ISetupDatabaseServiceProvider SetupDatabaseServiceProvider { get; set; } = null!;
        [Inject] public ILogger<PortNumber> Logger { get; set; } = null!;
        [Inject] public TranslationService TranslationService { get; set; } = null!;
        [Inject] public SettingsFileUpdater SettingsFileUpdater { get; set; } = null!;
        
        // Variables
        private string _portInput = "8080";
        public bool IsLoading = false;
        public string? ErrorMessage = null;
        private bool _setFirewall = false;

        /// <summary>
        /// Any value that Int32.TryParse rejects is dropped and the previous one kept, so "abc"
        /// leaves "8080". Signed values such as "-1" pass, so no port range is enforced here.
        /// </summary>
        private string PortInput
        {
            get => _portInput;
            set
            {
                if (Int32.TryParse(value, out _))
                {
                    _portInput = value;
                }
            }
        }
        
        protected override async Task OnInitializedAsync()
        {
            // Without an initialized provider the page keeps its defaults: Translation stays null
            // and the port shows "8080".
            if (!SetupDatabaseServiceProvider.IsInitialized)
            {
                return;
            }
            
            IsLoading = true;
            await InvokeAsync(() =>
            {
                StateHasChanged();
            });
            
            Translation = await TranslationService.GetTranslationWithoutInvoice("en", CancellationToken.None);

            // This goes through the PortInput setter, so a stored value that is not an integer
            // leaves the default in place.
            PortInput = SettingsFileUpdater.GetSnapshot().Get<string>("web.host.portNumber");
            
            IsLoading = false;
                
            await base.OnInitializedAsync();
        }
        
        private void OnChange(ChangeEventArgs? a)
        {
            // Only the exact string "yes" turns the firewall step on. Any other value turns it
            // off, and a null value leaves it unchanged.
            if (a?.Value != null) _setFirewall = a.Value.ToString() == "yes";
        }
        
        private void SetFirewall(string portNumber,
            string ruleName = "ManicTimeServer",
            string ptotocol = "TCP")
        {
            try
            {
                // cmd's "&" joins the two netsh commands, so the add runs even when there was no
                // rule to delete. For port 8080 this replaces any rule named ManicTimeServer with
                // one that allows inbound TCP on 8080.
                var cmdStr = $"netsh advfirewall firewall delete rule name=\"" + ruleName +
                             "\" & netsh advfirewall firewall add rule " +
                             $"name={ruleName} protocol={ptotocol} dir=in localport={portNumber} action=allow";
                ExecuteCmdCommand(cmdStr);
            }
            catch (Exception e)
            {
                Logger.LogError(e, e.Message);
                // Setting ErrorMessage here is what keeps OnOk from navigating away.
                ErrorMessage = Translation?.Mapper.GetValueOrDefault("setup.errorSettingFirewall");
            }
        }
        
        public static void ExecuteCmdCommand(string command, string workingDir = "", Process? process = null)
        {
            // A caller-supplied process starts with its own StartInfo untouched; only the default
            // path builds one.
            Process execProcess = process ?? new Process();
            if (process == null)
            {
                execProcess.StartInfo = new ProcessStartInfo
                {
                    WindowStyle = ProcessWindowStyle.Hidden, FileName = "cmd.exe", UseShellExecute = true, Verb="runas",
                    Arguments = " /K " + command + " & exit",
                    WorkingDirectory = workingDir
                };
            }

            execProcess.Start();
            // Blocks the calling thread until the command window exits.
            execProcess.WaitForExit();
        }

        private async Task OnOk()
        {
            IsLoading = true;
            await InvokeAsync(StateHasChanged);
            try
            {
                using (var updater = await SettingsFileUpdater.GetUpdaterAsync(CancellationToken.None))
                {
                    updater.Update("web.host.portNumber", PortInput, UpdateOptions.FailIfNotFound);
                    // The port is committed before the firewall step, so a later firewall failure
                    // leaves the saved port as it is.
                    await updater.CommitAsync(CancellationToken.None);

                    // Cleared here so that only a failure inside SetFirewall can stop the
                    // navigation below.
                    ErrorMessage = null;
                    if (_setFirewall)
                    {
                        SetFirewall(PortInput);
                    }

                    if (string.IsNullOrEmpty(ErrorMessage))
                    {
                        NavigationManager.NavigateTo(Urls.Index());
                    }
                    return;
                }
            }
            finally
            {
                // Runs on every exit, including an exception from the settings updater, which is
                // not caught here and goes on to the caller.
                IsLoading = false;
            }
            
        }
    }
}
