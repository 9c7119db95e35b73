/*
 * Wraps a settings page's content in a shared frame: a title, a loading overlay with optional
 * progress text and a cancel button, the child content, and a footer of navigation buttons.
 * IsLoading and CancellationTokenSource are two-way bindable: their setters store a new value and
 * report it through the matching Changed callback. Which footer buttons appear depends on several
 * flags and on whether OnOk is set. Pressing Enter inside the frame calls OnOk just as the primary
 * button does. Loading text arrives through the injected observable, and the English translation
 * supplies every button caption.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Oblatix.ManicTime.Server.Setup.DatabaseConnectionHandling;
using Oblatix.ManicTime.Server.TranslationServices;

namespace Oblatix.ManicTime.Server.Setup.Pages.Layouts
{
    using System.Reactive.Linq;

    public class SettingsLayout : ComponentBase
    {
        /// <summary>
        /// Scope attribute name added to each hand-built element so the layout's scoped CSS applies
        /// to it.
        /// </summary>
        private const string CssScope = "b-3aos6213il";

        CancellationTokenSource _cancellationTokenSource;

        bool _isLoading;

        [Parameter]
        public RenderFragment ChildContent { get; set; }

        [Parameter]
        public RenderFragment AdditionalFooterButtons { get; set; }

        /// <summary>
        /// The setter notifies the parent only on a real change, so passing back the value the
        /// parent just received causes no repeat notification; the callback task is not awaited.
        /// While a source is set and IsLoading is true, the overlay shows a cancel button that
        /// cancels it.
        /// </summary>
        [Parameter]
        public CancellationTokenSource CancellationTokenSource
        {
            get => _cancellationTokenSource;
            set
            {
                if (_cancellationTokenSource != value)
                {
                    _cancellationTokenSource = value;
                    CancellationTokenSourceChanged.InvokeAsync(value);
                }
            }
        }

        [Parameter]
        public EventCallback<CancellationTokenSource> CancellationTokenSourceChanged { get; set; }

        [Parameter]
        public string Title { get; set; }

        /// <summary>
        /// Defaults to true, so with OnOk supplied a page gets OK and Cancel unless it switches
        /// this off to get the Next or Finish and Back layout.
        /// </summary>
        [Parameter]
        public bool ShowOkCancelButtons { get; set; } = true;
        
        [Parameter]
        public bool ShowFinishButton { get; set; }
        
        [Parameter]
        public bool ShowNextButton { get; set; } = true;

        [Parameter]
        public bool HideBackButton { get; set; }

        /// <summary>
        /// Suppresses every built-in footer button and stretches the additional buttons container
        /// to full width.
        /// </summary>
        [Parameter]
        public bool HideAllButtons { get; set; }

        /// <summary>
        /// When true, additional buttons sit at the left and built-in buttons at the right;
        /// otherwise both groups sit at the end.
        /// </summary>
        [Parameter]
        public bool OffsetAdditionalButtons { get; set; }

        /// <summary>
        /// Same change-only notification as CancellationTokenSource; while true it shows the
        /// overlay and blocks Enter.
        /// </summary>
        [Parameter]
        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                if (_isLoading != value)
                {
                    _isLoading = value;
                    IsLoadingChanged.InvokeAsync(value);
                }
            }
        }

        [Parameter]
        public bool AllowOnEnter { get; set; } = true;

        [Parameter]
        public EventCallback<bool> IsLoadingChanged { get; set; }

        [Parameter]
        public string BackUrl { get; set; }

        /// <summary>
        /// Primary action for the OK, Next and Finish buttons and for Enter; when it is null none
        /// of those buttons render and Enter does nothing.
        /// </summary>
        [Parameter]
        public Func<Task> OnOk { get; set; }

        [Inject]
        public NavigationManager NavigationManager { get; set; }

        [Inject]
        public TranslationService TranslationService { get; set; }

        [Inject]
        public ISetupDatabaseServiceProvider SetupDatabaseServiceProvider { get; set; }

        [Inject]
        public IObservable<LoadingContextChanged> LogObservable { get; set; }

        protected override async Task OnInitializedAsync()
        {
            LogObservable.Subscribe(OnLoadingContextChanged);
            Translation = await TranslationService.GetTranslationWithoutInvoice("en", CancellationToken.None);
            await base.OnInitializedAsync();
        }

        private async Task OnEnter(KeyboardEventArgs e)
        {
            // The keyup handler sits on the outer container, so an Enter released in any field
            // inside bubbles up to it. OnOk is not started while loading or when the page sets
            // AllowOnEnter to false.
            if (e.Code.ToLowerInvariant() == "enter" && AllowOnEnter && !IsLoading && OnOk != null)
            {
                await OnOk();
            }
        }

        public Translation Translation;

        public string LoadingText;

        /// <summary>
        /// Called by the observable, possibly off the renderer's thread, so the re-render goes
        /// through InvokeAsync without awaiting it.
        /// </summary>
        public void OnLoadingContextChanged(LoadingContextChanged loadingContextChanged)
        {
            LoadingText = loadingContextChanged.LoadingText;
            InvokeAsync(StateHasChanged);
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "container content-container p-0");
            builder.AddAttribute(2, "onkeyup", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnEnter));
            builder.AddAttribute(3, CssScope);

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "loading-container");
            builder.AddAttribute(6, "id", "loadingContainer");
            builder.AddAttribute(7, CssScope);

            // The overlay exists only while loading; inside it, the text and the cancel button
            // each appear only when their value is set.
            if (IsLoading)
            {
                builder.OpenElement(8, "div");
                builder.AddAttribute(9, "class", "is-loading");
                builder.AddAttribute(10, CssScope);
                if (LoadingText != null || CancellationTokenSource != null)
                {
                    builder.OpenElement(11, "div");
                    builder.AddAttribute(12, "class", "d-flex justify-content-between load");
                    builder.AddAttribute(13, CssScope);
                    if (LoadingText != null)
                    {
                        builder.OpenElement(14, "p");
                        builder.AddAttribute(15, "class", "loading-text mt-3 mb-0");
                        builder.AddAttribute(16, CssScope);
                        builder.AddContent(17, LoadingText);
                        builder.CloseElement();
                    }
                    if (CancellationTokenSource != null)
                    {
                        builder.OpenElement(18, "button");
                        builder.AddAttribute(19, "class", "btn btn-reports mb-2");
                        // Cancels the parent-supplied source directly; it stops only work that
                        // observes that source's token.
                        builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Action(CancellationTokenSource.Cancel)));
                        // Adds top margin only when no loading text precedes the button.
                        builder.AddAttribute(21, "style", string.IsNullOrEmpty(LoadingText) ? "margin-top: 105px;" : "");
                        builder.AddAttribute(22, CssScope);
                        builder.AddContent(23, Translation?.Mapper.GetValueOrDefault("cancel"));
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "setup-title pb-1");
            builder.AddAttribute(26, CssScope);
            builder.OpenElement(27, "h1");
            builder.AddAttribute(28, CssScope);
            builder.AddContent(29, Title);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "info-box");
            builder.AddAttribute(33, CssScope);

            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "mx-4 my-3");
            builder.AddAttribute(36, CssScope);
            builder.AddContent(37, ChildContent);
            builder.CloseElement();

            builder.AddMarkupContent(38, "<br " + CssScope + ">");

            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", OffsetAdditionalButtons ? "d-flex justify-content-between" : "d-flex justify-content-end");
            builder.AddAttribute(41, CssScope);

            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "ms-4");
            builder.AddAttribute(44, "style", HideAllButtons ? "width: 100%;" : "");
            builder.AddAttribute(45, CssScope);
            builder.AddContent(46, AdditionalFooterButtons);
            builder.CloseElement();

            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "class", "me-4 mb-3 d-flex");
            builder.AddAttribute(50, CssScope);
            // With the defaults and OnOk set, the footer shows OK, plus a Cancel link to BackUrl
            // once the setup database is initialized. With ShowOkCancelButtons false, Finish takes
            // precedence over Next, and Back follows unless it is hidden. The order classes set
            // flex order, so Back (order-3) shows to the left of Next or Finish (order-4), even
            // though it is rendered after them.
            if (!HideAllButtons)
            {
                if (ShowOkCancelButtons && OnOk != null)
                {
                    // Each helper call uses five sequence numbers starting at its base, so the
                    // bases are five apart: OK at 51 uses 51 to 55, Cancel at 56 uses 56 to 60, up
                    // to Back at 71 to 75.
                    AddOkButton(builder, 51, "btn btn-reports order-1", "ok");
                    if (SetupDatabaseServiceProvider.IsInitialized)
                    {
                        AddBackLink(builder, 56, "btn btn-reports mx-2 order-2", "cancel");
                    }
                }
                else
                {
                    if (ShowFinishButton && OnOk != null)
                    {
                        AddOkButton(builder, 61, "btn btn-reports order-4", "finish");
                    }
                    else if (ShowNextButton && OnOk != null)
                    {
                        AddOkButton(builder, 66, "btn btn-reports order-4", "next");
                    }

                    if (!HideBackButton)
                    {
                        // Uses a margin on both sides when a Next or Finish button sits to its
                        // right; on its own it only needs the left margin. The condition matches
                        // the one that renders those buttons.
                        var backClass = (ShowNextButton || ShowFinishButton) && OnOk != null
                            ? "btn btn-reports mx-2 order-3"
                            : "btn btn-reports ms-2 order-3";
                        AddBackLink(builder, 71, backClass, "back");
                    }
                }
            }
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Renders a button that calls OnOk. Its caption is looked up by textKey and stays empty
        /// until the translation has loaded.
        /// </summary>
        private void AddOkButton(RenderTreeBuilder builder, int sequence, string cssClass, string textKey)
        {
            builder.OpenElement(sequence, "button");
            builder.AddAttribute(sequence + 1, "class", cssClass);
            builder.AddAttribute(sequence + 2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnOk));
            builder.AddAttribute(sequence + 3, CssScope);
            builder.AddContent(sequence + 4, Translation?.Mapper.GetValueOrDefault(textKey));
            builder.CloseElement();
        }

        /// <summary>
        /// Renders a plain anchor, so going back is an ordinary link to BaseUri followed by
        /// BackUrl. BaseUri ends in a slash, so BackUrl works without a leading one, and a null
        /// BackUrl links to the base URI itself.
        /// </summary>
        private void AddBackLink(RenderTreeBuilder builder, int sequence, string cssClass, string textKey)
        {
            builder.OpenElement(sequence, "a");
            builder.AddAttribute(sequence + 1, "class", cssClass);
            builder.AddAttribute(sequence + 2, "href", NavigationManager.BaseUri + BackUrl);
            builder.AddAttribute(sequence + 3, CssScope);
            builder.AddContent(sequence + 4, Translation?.Mapper.GetValueOrDefault(textKey));
            builder.CloseElement();
        }
    }
}
