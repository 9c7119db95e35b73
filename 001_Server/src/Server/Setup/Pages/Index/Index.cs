/*
 * Renders the admin-only root setup page: a list of configuration summaries, each with a button
 * that runs that setting's action, followed by an exit button. Initialization does nothing unless
 * the setup database provider is initialized. Otherwise it subscribes to loading-text updates,
 * loads the English translation and asks every injected IConfigSummary for a view model, in order.
 * A setting's button runs its Action on a worker thread and then rebuilds all summaries, while
 * IsLoading drives the overlay and hides the exit button. Exiting asks the browser for
 * confirmation while any summary is still marked required.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using Oblatix.ManicTime.Server.Setup.DatabaseConnectionHandling;
using Oblatix.ManicTime.Server.Setup.ErrorMessageHandling;
using Oblatix.ManicTime.Server.Setup.Pages.ConfigPages;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Setup.Pages.Index
{
    using System.Reactive.Linq;

    [Authorize(Roles = "Admin")]
    [Route("/")]
    public class Index : ComponentBase
    {
        /// <summary>
        /// Attribute name written, with no value, onto every rendered element so that the
        /// component's scoped CSS selectors match it. The markup is built by hand, so any new
        /// element needs this attribute too.
        /// </summary>
        private const string CssScope = "b-z76m63dnds";

        /// <summary>
        /// Starts empty, so a render before loading, or without loading, shows no settings. It is
        /// replaced as a whole only after every summary has loaded, so a failure midway keeps the
        /// previous array.
        /// </summary>
        public ConfigSummaryViewModel[] ConfigSummaryViewModel = Array.Empty<ConfigSummaryViewModel>();

        public Translation Translation;

        /// <summary>
        /// True while initialization or a button action runs; it sets the overlay class and hides
        /// the exit button.
        /// </summary>
        public bool IsLoading;

        [Inject]
        public ISetupDatabaseServiceProvider SetupDatabaseServiceProvider { get; set; }

        [Inject]
        public NavigationManager NavigationManager { get; set; }

        [Inject]
        public TranslationService TranslationService { get; set; }

        [Inject]
        public ILogger<Index> Logger { get; set; }

        [Inject]
        public IConfigSummary[] ConfigSummaries { get; set; }

        [Inject]
        public SettingsFileUpdater SettingsFileUpdater { get; set; }

        [Inject]
        public IObservable<LoadingContextChanged> LogObservable { get; set; }

        [Inject]
        public IJSRuntime JsRuntime { get; set; }

        protected override async Task OnInitializedAsync()
        {
            // Without an initialized provider the page renders with no summaries and no
            // translation, so the title and the exit caption come out empty.
            if (!SetupDatabaseServiceProvider.IsInitialized)
            {
                return;
            }

            IsLoading = true;
            // Re-rendering before the awaits lets the loading overlay appear while the summaries
            // load.
            await InvokeAsync(StateHasChanged);
            try
            {
                // Subscribed before the slow loads so that progress text pushed during them
                // reaches the overlay.
                LogObservable.Subscribe(OnLoadingContextChanged);
                Translation = await TranslationService.GetTranslationWithoutInvoice("en", CancellationToken.None);
                List<ConfigSummaryViewModel> summaries = new List<ConfigSummaryViewModel>();
                // Summaries are awaited one at a time, so the displayed order matches the injected
                // array order. For example, with three summaries where the second throws, the loop
                // stops and the error is logged. ConfigSummaryViewModel then keeps its earlier
                // value, because it is only assigned after the loop.
                foreach (var configSummary in ConfigSummaries)
                {
                    summaries.Add(await configSummary.GetViewModelAsync(CancellationToken.None));
                }

                ConfigSummaryViewModel = summaries.ToArray();
            }
            catch (Exception e)
            {
                Logger.LogError(e, e.Message);
            }
            finally
            {
                // Runs after both success and failure, so the overlay is cleared and the page
                // re-rendered either way.
                await base.OnInitializedAsync();
                IsLoading = false;
                await InvokeAsync(StateHasChanged);
            }
        }

        #region Buttons
        /// <summary>
        /// Runs a setting's action on the thread pool, passing it the NavigationManager. It then
        /// reloads every summary so that values changed by the action appear. On failure it logs
        /// and navigates to the error page, with a translated message and a return link to the
        /// index. It does not re-render at the end itself. It is invoked only from an onclick
        /// EventCallback, and Blazor re-renders the receiving component once the returned task
        /// completes, which is what makes the cleared IsLoading visible.
        /// </summary>
        private async Task ExecuteActionAsync(Action<NavigationManager> action)
        {
            IsLoading = true;
            await InvokeAsync(StateHasChanged);
            try
            {
                await Task.Run(() =>
                {
                    action(NavigationManager);
                });
                List<ConfigSummaryViewModel> summaries = new List<ConfigSummaryViewModel>();
                foreach (var configSummary in ConfigSummaries)
                {
                    summaries.Add(await configSummary.GetViewModelAsync(CancellationToken.None));
                }

                ConfigSummaryViewModel = summaries.ToArray();
            }
            catch (Exception e)
            {
                Logger.LogError(e, e.Message);
                NavigationManager
                    .NavigateTo(
                        Urls.Error(ErrorMessageHelper.GetMessage(e, Translation),
                            Urls.Index()));
            }

            // Reached after both success and a caught failure, because the catch does not rethrow.
            IsLoading = false;
        }
        #endregion
        
        #region Loading
        public string LoadingText;
        /// <summary>
        /// Called by the observable, possibly off the renderer's thread, so the re-render is
        /// dispatched through InvokeAsync without awaiting it. The text is stored even when nothing
        /// is loading, but it is only shown while IsLoading is true.
        /// </summary>
        public void OnLoadingContextChanged(LoadingContextChanged loadingContextChanged)
        {
            LoadingText = loadingContextChanged.LoadingText;
            InvokeAsync(StateHasChanged);
        }
        #endregion

        /// <summary>
        /// Navigates to the exit URL, first asking for confirmation when any summary is still
        /// required. For example, with required titles A and B the prompt is the not-all-configured
        /// text, then A and B on separate lines, then the are-you-sure text. Missing translation
        /// entries add empty text, because null concatenates as empty.
        /// </summary>
        public async Task OnExit()
        {
            if (ConfigSummaryViewModel.Any(cs => cs.IsRequired))
            {
                var requiredItems = string.Join("\n",
                ConfigSummaryViewModel.Where(cs => cs.IsRequired)
                                .Select(cs => cs.Title));
                var question = Translation?.Mapper.GetValueOrDefault("setup.notAllFieldsConfigured") +
                               "\n" +
                               requiredItems +
                               "\n" +
                               Translation?.Mapper.GetValueOrDefault("setup.areYouSureYouWantToExit");
                // Shows the browser's built-in confirm dialog through JS interop; a result of true
                // means the user pressed OK, and false leaves the page as it is.
                var result = await JsRuntime.InvokeAsync<bool>("confirm", question);
                if (result)
                {
                    NavigationManager.NavigateTo(Urls.Exit());
                }
            }
            else
            {
                NavigationManager.NavigateTo(Urls.Exit());
            }
        }

        /// <summary>
        /// Builds the markup with fixed sequence numbers, which Blazor's diff uses to match
        /// elements across renders. Keep them unique and stable at each call site when editing. The
        /// gap from 28 to 58 belongs to BuildSetting, whose numbers repeat for each summary in the
        /// loop.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "container main-container");
            builder.AddAttribute(2, CssScope);

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "loading-container");
            // The minimum height depends on the operating system that this component code runs on.
            builder.AddAttribute(5, "style", OperatingSystem.IsWindows() ? "min-height: 1000px;" : "min-height: 650px");
            builder.AddAttribute(6, CssScope);

            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", IsLoading ? "is-loading" : "");
            builder.AddAttribute(9, CssScope);
            // Text appears only while loading, and only once something has been pushed into
            // LoadingText.
            if (LoadingText != null && IsLoading)
            {
                builder.OpenElement(10, "div");
                builder.AddAttribute(11, "class", "d-flex justify-content-between load");
                builder.AddAttribute(12, CssScope);
                builder.OpenElement(13, "p");
                builder.AddAttribute(14, "class", "loading-text mt-3");
                builder.AddAttribute(15, CssScope);
                builder.AddContent(16, LoadingText);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "d-flex header-box pt-2");
            builder.AddAttribute(20, CssScope);
            builder.OpenElement(21, "h1");
            builder.AddAttribute(22, CssScope);
            builder.AddContent(23, Translation?.Mapper.GetValueOrDefault("setup.title"));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "info-box");
            builder.AddAttribute(27, CssScope);

            foreach (var setting in ConfigSummaryViewModel)
            {
                BuildSetting(builder, setting);
            }

            // Raw markup, so the scope attribute has to be written into the string itself.
            builder.AddMarkupContent(59, "<br " + CssScope + ">");

            // Exit is hidden while loading, so it cannot be pressed during an action.
            if (!IsLoading)
            {
                builder.OpenElement(60, "div");
                builder.AddAttribute(61, "class", "d-flex justify-content-end");
                builder.AddAttribute(62, "style", "padding-right: 2.5rem;");
                builder.AddAttribute(63, CssScope);
                builder.OpenElement(64, "button");
                builder.AddAttribute(65, "class", "btn btn-reports");
                builder.AddAttribute(66, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnExit));
                builder.AddAttribute(67, CssScope);
                builder.AddContent(68, Translation?.Mapper.GetValueOrDefault("setup.exit"));
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Renders one summary as a box holding its title, value, description and action button;
        /// required settings get the warning alert styling. It uses sequence numbers 28 to 58,
        /// reused for every setting.
        /// </summary>
        private void BuildSetting(RenderTreeBuilder builder, ConfigSummaryViewModel setting)
        {
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", (setting.IsRequired ? "setting-box alert alert-warning" : "setting-box") + " px-2 mx-4");
            builder.AddAttribute(30, CssScope);

            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "setting-title");
            builder.AddAttribute(33, CssScope);
            builder.OpenElement(34, "b");
            builder.AddAttribute(35, CssScope);
            builder.AddContent(36, setting.Title);
            builder.AddContent(37, ":");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "setting-content");
            builder.AddAttribute(41, CssScope);
            builder.OpenElement(42, "b");
            builder.AddAttribute(43, CssScope);
            builder.AddContent(44, setting.Value);
            builder.CloseElement();
            builder.OpenElement(46, "p");
            builder.AddAttribute(47, CssScope);
            // MarkupString inserts Description as raw HTML instead of encoded text, so any tags in
            // it are rendered.
            builder.AddContent(48, new MarkupString(setting.Description));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "class", "setting-link");
            builder.AddAttribute(52, CssScope);
            builder.OpenElement(53, "button");
            builder.AddAttribute(54, "class", "btn btn-reports");
            builder.AddAttribute(55, "style", "min-width: 177px;");
            // The lambda captures this setting, so each button runs its own Action through
            // ExecuteActionAsync.
            builder.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ExecuteActionAsync(setting.Action)));
            builder.AddAttribute(57, CssScope);
            builder.AddContent(58, setting.ButtonText);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
    }
}
