/*
 * Renders a section of download links for the installable apps, built from the release data the
 * shared UpdateMonitor exposes as Versions. The section renders only in the browser and only after
 * an Android or Windows release is known. It re-renders through the monitor's Changed event, which
 * Dispose unsubscribes. Each present release becomes one Link fragment holding a button, a version
 * and size line, and a hint.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Fentevex.Core.Contracts;
using Fentevex.Shared.Localization;
using Fentevex.Shared.Services;

namespace Fentevex.Shared.Components
{
    /// <summary>
    /// Direct download links for the installable apps. Only the web build
    /// shows them, and it lists only what the server actually publishes.
    /// </summary>
    public class AppDownloads : ComponentBase, IDisposable
    {
        // Elements of the host page share the document, so the id must be unique.
        [Parameter] public string Id { get; set; } = "downloads";
        [Parameter] public bool Plain { get; set; }

        [Inject] private IStringLocalizer<AppStrings> L { get; set; } = null!;
        [Inject] private UpdateMonitor Updates { get; set; } = null!;

        /// <summary>
        /// Rounds to whole mebibytes with a floor of 1. For example, 3,500,000 bytes is 3.34 and
        /// shows 3, while 200,000 bytes rounds to 0 and shows 1. An unknown size shows a dash.
        /// </summary>
        private static string Megabytes(long? bytes)
            => bytes is null
                ? "–"
                : Math.Max(1, (int)Math.Round(bytes.Value / 1_048_576.0))
                    .ToString(System.Globalization.CultureInfo.CurrentCulture);

        protected override void OnInitialized() => Updates.Changed += OnChanged;

        private void OnChanged() => InvokeAsync(StateHasChanged);

        public void Dispose() => Updates.Changed -= OnChanged;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // OperatingSystem.IsBrowser is true only under WebAssembly, so other hosts get no
            // section, and Versions must also be loaded and hold at least one release.
            if (!OperatingSystem.IsBrowser()
                || Updates.Versions is not { } versions
                || (versions.Android is null && versions.Windows is null))
            {
                return;
            }

            builder.OpenElement(0, "section");
            builder.AddAttribute(1, "class", "downloads " + (Plain ? "downloads--plain" : "card"));
            // The heading id is built from Id, so instances with different Ids keep their
            // aria-labelledby links apart.
            builder.AddAttribute(2, "aria-labelledby", Id + "-title");

            builder.OpenElement(3, "h2");
            builder.AddAttribute(4, "id", Id + "-title");
            builder.AddAttribute(5, "class", "downloads__title");
            builder.AddContent(6, L["Downloads_Title"].Value);
            builder.CloseElement();

            builder.OpenElement(7, "p");
            builder.AddAttribute(8, "class", "downloads__text");
            builder.AddContent(9, L["Downloads_Text"].Value);
            builder.CloseElement();

            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "downloads__list");
            if (versions.Android is { } android)
            {
                // Each platform has its own sequence number, so the differ keeps the Windows link
                // stable when the Android one appears or disappears.
                builder.AddContent(12, Link(android, "Downloads_Android", "Downloads_AndroidHint"));
            }
            if (versions.Windows is { } windows)
            {
                builder.AddContent(13, Link(windows, "Downloads_Windows", "Downloads_WindowsHint"));
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// The fragment renders as its own frame, so its sequence numbers start again at 0 without
        /// clashing with those of the caller.
        /// </summary>
        private RenderFragment Link(AppRelease release, string label, string hint) => builder =>
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "download");

            builder.OpenElement(2, "a");
            builder.AddAttribute(3, "class", "btn btn-secondary download__button");
            builder.AddAttribute(4, "href", release.DownloadUrl);
            // The value-less attribute renders as a bare download attribute, which asks the
            // browser to save the linked file rather than open it.
            builder.AddAttribute(5, "download");
            builder.OpenComponent<Icon>(6);
            builder.AddComponentParameter(7, "Name", "download");
            builder.AddComponentParameter(8, "Size", 18);
            builder.CloseComponent();
            builder.AddContent(9, L[label].Value);
            builder.CloseElement();

            builder.OpenElement(10, "span");
            builder.AddAttribute(11, "class", "download__meta");
            builder.AddContent(12, L["Downloads_Meta", release.Version, release.Build, Megabytes(release.Size)].Value);
            builder.CloseElement();

            builder.OpenElement(13, "span");
            builder.AddAttribute(14, "class", "download__hint");
            builder.AddContent(15, L[hint].Value);
            builder.CloseElement();

            builder.CloseElement();
        };
    }
}
