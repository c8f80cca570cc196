/*
 * Renders a modal about box while the parent keeps IsOpen true, and shares an UpdateMonitor with
 * other components through its Changed event. OnParametersSet reacts when the dialog opens or
 * closes. Opening starts an update check, holds back the monitor's update prompt and marks the
 * close button for focus, which OnAfterRenderAsync applies once the button exists. Closing or
 * disposing releases the prompt. The version line comes from UpdateMonitor.Current, while the
 * update notice or the up-to-date line appears only once the monitor holds version data.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Fentevex.Shared.Localization;
using Fentevex.Shared.Services;

namespace Fentevex.Shared.Components
{
    /// <summary>
    /// The about dialog: version, the update action and a feedback link. The
    /// check is a bonus signal – the version is always shown from the build.
    /// </summary>
    public class AboutDialog : ComponentBase, IDisposable
    {
        /// <summary>
        /// The parent owns this flag, and every close path here only raises OnClose, so the dialog
        /// stays visible until the parent passes false back.
        /// </summary>
        [Parameter] public bool IsOpen { get; set; }
        [Parameter] public EventCallback OnClose { get; set; }

        [Inject] private IStringLocalizer<AppStrings> L { get; set; } = null!;
        [Inject] private UpdateMonitor Updates { get; set; } = null!;

        private ElementReference closeButton;
        /// <summary>
        /// wasOpen remembers the previous IsOpen so parameter updates act only on a change,
        /// focusPending carries the focus request to the next render, and installing drives the
        /// install button's state.
        /// </summary>
        private bool focusPending, installing, wasOpen;

        protected override void OnInitialized() => Updates.Changed += OnChanged;

        protected override void OnParametersSet()
        {
            // Only changes count, so a parent re-render that passes IsOpen true again neither
            // restarts the check nor moves focus. For example, false to true suppresses the prompt
            // and starts one check, true to true does nothing, and true to false re-enables the
            // prompt.
            if (IsOpen && !wasOpen)
            {
                focusPending = true;
                Updates.SuppressPrompt(true);
                // Not awaited, so the dialog renders at once with the build version, and the
                // check's result arrives later through Changed.
                _ = Updates.CheckAsync();
            }
            else if (!IsOpen && wasOpen)
            {
                Updates.SuppressPrompt(false);
            }
            // Runs after both branches, or the next parameter set would compare against a stale
            // state and repeat the transition.
            wasOpen = IsOpen;
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // The close button reference exists only after the open dialog has rendered, so focus
            // waits until this point. The flag is cleared before the await so a render during it
            // does not focus a second time.
            if (focusPending && IsOpen)
            {
                focusPending = false;
                await closeButton.FocusAsync();
            }
        }

        /// <summary>
        /// InvokeAsync runs StateHasChanged on the component's dispatcher, which the framework
        /// requires when the event is raised from outside it.
        /// </summary>
        private void OnChanged() => InvokeAsync(StateHasChanged);

        private Task Close() => OnClose.InvokeAsync();

        /// <summary>
        /// The handler sits on the dialog container, so Escape pressed while focus is on an element
        /// inside it, such as the close button, bubbles up to this handler.
        /// </summary>
        private Task OnKeyDown(KeyboardEventArgs e) => e.Key == "Escape" ? Close() : Task.CompletedTask;

        private async Task InstallAsync()
        {
            // Set before the await so the render at the callback's first yield shows the disabled
            // button and the installing label, and reset in finally even when the install throws.
            installing = true;
            try { await Updates.InstallAsync(); }
            finally { installing = false; }
        }

        /// <summary>
        /// Without unsubscribing, the monitor would keep this closed dialog alive and call it on
        /// every change; a dialog removed while open lets the prompt show again.
        /// </summary>
        public void Dispose()
        {
            Updates.Changed -= OnChanged;
            if (wasOpen) Updates.SuppressPrompt(false);
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (!IsOpen)
            {
                return;
            }

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "dialog-backdrop");
            // Clicking the backdrop closes the dialog, and the inner dialog stops click
            // propagation, so clicks inside it never reach this handler.
            builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "dialog about");
            builder.AddAttribute(5, "role", "dialog");
            builder.AddAttribute(6, "aria-modal", "true");
            builder.AddAttribute(7, "aria-labelledby", "about-title");
            builder.AddEventStopPropagationAttribute(8, "onclick", true);
            builder.AddAttribute(9, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));

            builder.OpenElement(10, "button");
            builder.AddAttribute(11, "type", "button");
            builder.AddAttribute(12, "class", "icon-btn dialog__close");
            builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            builder.AddAttribute(14, "aria-label", L["Common_Close"].Value);
            builder.AddAttribute(15, "title", L["Common_Close"].Value);
            builder.AddElementReferenceCapture(16, element => closeButton = element);
            builder.OpenComponent<Icon>(17);
            builder.AddComponentParameter(18, "Name", "x");
            builder.AddComponentParameter(19, "Size", 20);
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "about__head");
            builder.OpenComponent<BrandMark>(22);
            builder.AddComponentParameter(23, "Size", "md");
            builder.CloseComponent();
            builder.OpenElement(24, "div");
            builder.AddMarkupContent(25, "<h2 id=\"about-title\" class=\"about__title\">FenteVex</h2>");
            builder.AddMarkupContent(26, "<p class=\"about__subtitle\">Metering of Things</p>");
            builder.OpenElement(27, "p");
            builder.AddAttribute(28, "class", "about__version");
            builder.AddContent(29, L["About_Version", UpdateMonitor.Current.Number, UpdateMonitor.Current.Build].Value);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // An available update shows the notice with its version and build next to the current
            // ones, known versions with no update show the up-to-date line, and no version data
            // yet shows neither.
            if (Updates.Available is { } available)
            {
                builder.OpenElement(30, "div");
                builder.AddAttribute(31, "class", "notice notice--info about__update");
                builder.OpenElement(32, "p");
                builder.AddContent(33, L["Update_Text", available.Version, available.Build,
                    UpdateMonitor.Current.Number, UpdateMonitor.Current.Build].Value);
                builder.CloseElement();
                builder.OpenElement(34, "button");
                builder.AddAttribute(35, "type", "button");
                builder.AddAttribute(36, "class", "btn btn-primary btn-small");
                builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, InstallAsync));
                builder.AddAttribute(38, "disabled", installing);
                builder.AddContent(39, installing ? L["Update_Installing"].Value : L["Update_Install"].Value);
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (Updates.Versions is not null)
            {
                builder.OpenElement(40, "p");
                builder.AddAttribute(41, "class", "about__status");
                builder.OpenComponent<Icon>(42);
                builder.AddComponentParameter(43, "Name", "check");
                builder.AddComponentParameter(44, "Size", 18);
                builder.CloseComponent();
                builder.AddContent(45, L["About_UpToDate"].Value);
                builder.CloseElement();
            }

            // The distinct Id keeps this block's heading id apart from any other downloads section
            // on the page.
            builder.OpenComponent<AppDownloads>(46);
            builder.AddComponentParameter(47, "Id", "about-downloads");
            builder.AddComponentParameter(48, "Plain", true);
            builder.CloseComponent();

            builder.OpenElement(49, "a");
            builder.AddAttribute(50, "class", "btn btn-secondary btn-small about__feedback");
            builder.AddAttribute(51, "href", "about");
            builder.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            builder.OpenComponent<Icon>(53);
            builder.AddComponentParameter(54, "Name", "message");
            builder.AddComponentParameter(55, "Size", 18);
            builder.CloseComponent();
            builder.AddContent(56, L["About_Feedback"].Value);
            builder.CloseElement();

            builder.OpenElement(57, "p");
            builder.AddAttribute(58, "class", "about__legal");
            // The year is read from the local clock at each render.
            builder.AddContent(59, L["About_Copyright", DateTime.Now.Year].Value);
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
