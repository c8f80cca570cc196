// Stand-in for the Syncfusion.Blazor package (charts, accumulation chart, progress bar, licensing),
// which is not served here. It holds only the types and members the app uses; the charts draw their
// series as plain SVG, the progress bar draws its value, and the other parts only take their parameters.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;

namespace Syncfusion.Blazor
{
    /// <summary>The look a chart is drawn in.</summary>
    public enum Theme { Fluent2, Fluent2Dark }

    public static class SyncfusionBlazorServiceCollectionExtensions
    {
        /// <summary>The stand-in's components need no services.</summary>
        public static IServiceCollection AddSyncfusionBlazor(this IServiceCollection services) => services;
    }

    /// <summary>
    /// A part that only takes its parameters and renders what it contains. Parts that hold settings
    /// the chart draws with report to the chart that holds them.
    /// </summary>
    public abstract class SfPart : ComponentBase
    {
        [Parameter] public RenderFragment? ChildContent { get; set; }

        [CascadingParameter] internal ISfHost? Host { get; set; }

        protected override void OnParametersSet()
        {
            Attach();
            Host?.Invalidate();
        }

        /// <summary>Hands the part's settings to the chart or series it belongs to.</summary>
        protected virtual void Attach()
        {
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder) => builder.AddContent(0, ChildContent);
    }

    /// <summary>A chart its parts report to.</summary>
    internal interface ISfHost
    {
        void Invalidate();
    }

    /// <summary>
    /// A component whose drawing depends on its parts: it renders its parts, and draws again once
    /// they have all taken their parameters.
    /// </summary>
    public abstract class SfHost : ComponentBase, ISfHost
    {
        private bool dirty;
        private bool redrawing;

        [Parameter] public RenderFragment? ChildContent { get; set; }

        void ISfHost.Invalidate() => dirty = true;

        protected override void OnAfterRender(bool firstRender)
        {
            if (redrawing)
            {
                redrawing = dirty = false;
                return;
            }

            if (dirty)
            {
                redrawing = true;
                StateHasChanged();
            }
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<CascadingValue<ISfHost>>(0);
            builder.AddComponentParameter(1, "Value", this);
            builder.AddComponentParameter(2, "IsFixed", true);
            builder.AddComponentParameter(3, "ChildContent", ChildContent);
            builder.CloseComponent();
            Draw(builder);
        }

        protected abstract void Draw(RenderTreeBuilder builder);

        /// <summary>A named property of a data item, as the chart's mappings name it.</summary>
        internal static object? Read(object item, string? name) =>
            string.IsNullOrEmpty(name) ? null : item.GetType().GetProperty(name)?.GetValue(item);

        internal static double? Number(object? value) => value is null ? null : Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);

        internal static string F(double value) => value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    }
}

namespace Syncfusion.Licensing
{
    /// <summary>The stand-in carries no licensing: it validates no key and keeps none.</summary>
    public static class SyncfusionLicenseProvider
    {
        public static void RegisterLicense(string licenseKey)
        {
        }
    }
}
