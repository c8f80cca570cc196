// Stand-in for Syncfusion.Blazor.ProgressBar: a circular or linear bar drawn as plain SVG with its
// value, and its annotations shown over it.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Syncfusion.Blazor.ProgressBar
{
    /// <summary>
    /// SfProgressBar takes EnableProgressSegments but never reads it, so this stub always draws one
    /// unbroken track and one unbroken progress stroke, unlike Syncfusion's bar, which splits them
    /// into segments when that flag is set.
    /// </summary>
    public enum ProgressType { Linear, Circular }
    public enum CornerType { Square, Round }

    public class SfProgressBar : ComponentBase
    {
        [Parameter] public ProgressType Type { get; set; }
        [Parameter] public string? Width { get; set; }
        [Parameter] public string? Height { get; set; }
        [Parameter] public double Minimum { get; set; }
        [Parameter] public double Maximum { get; set; } = 100;
        [Parameter] public double Value { get; set; }
        [Parameter] public double TrackThickness { get; set; } = 4;
        [Parameter] public double ProgressThickness { get; set; } = 4;
        [Parameter] public CornerType CornerRadius { get; set; }
        [Parameter] public string? TrackColor { get; set; }
        [Parameter] public string? ProgressColor { get; set; }
        [Parameter] public bool EnableProgressSegments { get; set; }
        [Parameter] public RenderFragment? ChildContent { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            var share = Maximum > Minimum ? Math.Clamp((Value - Minimum) / (Maximum - Minimum), 0, 1) : 0;
            var cap = CornerRadius == CornerType.Round ? "round" : "butt";

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "sf-progress");
            builder.AddAttribute(2, "role", "progressbar");
            builder.AddAttribute(3, "aria-valuemin", SfHost.F(Minimum));
            builder.AddAttribute(4, "aria-valuemax", SfHost.F(Maximum));
            builder.AddAttribute(5, "aria-valuenow", SfHost.F(Value));
            builder.AddAttribute(6, "style", $"position:relative;display:inline-grid;place-items:center;width:{Width};height:{Height}");
            builder.OpenElement(7, "svg");
            builder.AddAttribute(8, "viewBox", "0 0 100 100");
            builder.AddAttribute(9, "style", "position:absolute;inset:0;width:100%;height:100%");
            if (Type == ProgressType.Circular)
            {
                var radius = 50 - Math.Max(TrackThickness, ProgressThickness) / 2;
                var length = 2 * Math.PI * radius;
                builder.OpenElement(10, "circle");
                builder.AddAttribute(11, "cx", "50");
                builder.AddAttribute(12, "cy", "50");
                builder.AddAttribute(13, "r", SfHost.F(radius));
                builder.AddAttribute(14, "fill", "none");
                builder.AddAttribute(15, "stroke", TrackColor);
                builder.AddAttribute(16, "stroke-width", SfHost.F(TrackThickness));
                builder.CloseElement();
                builder.OpenElement(20, "circle");
                builder.AddAttribute(21, "class", "sf-progress__value");
                builder.AddAttribute(22, "cx", "50");
                builder.AddAttribute(23, "cy", "50");
                builder.AddAttribute(24, "r", SfHost.F(radius));
                builder.AddAttribute(25, "fill", "none");
                builder.AddAttribute(26, "stroke", ProgressColor);
                builder.AddAttribute(27, "stroke-width", SfHost.F(ProgressThickness));
                builder.AddAttribute(28, "stroke-linecap", share > 0 ? cap : "butt");
                builder.AddAttribute(29, "stroke-dasharray", $"{SfHost.F(length * share)} {SfHost.F(length)}");
                builder.AddAttribute(30, "transform", "rotate(-90 50 50)");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(40, "line");
                builder.AddAttribute(41, "x1", "2");
                builder.AddAttribute(42, "y1", "50");
                builder.AddAttribute(43, "x2", "98");
                builder.AddAttribute(44, "y2", "50");
                builder.AddAttribute(45, "stroke", TrackColor);
                builder.AddAttribute(46, "stroke-width", SfHost.F(TrackThickness));
                builder.CloseElement();
                builder.OpenElement(50, "line");
                builder.AddAttribute(51, "class", "sf-progress__value");
                builder.AddAttribute(52, "x1", "2");
                builder.AddAttribute(53, "y1", "50");
                builder.AddAttribute(54, "x2", SfHost.F(2 + 96 * share));
                builder.AddAttribute(55, "y2", "50");
                builder.AddAttribute(56, "stroke", ProgressColor);
                builder.AddAttribute(57, "stroke-width", SfHost.F(ProgressThickness));
                builder.AddAttribute(58, "stroke-linecap", cap);
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.OpenElement(60, "div");
            builder.AddAttribute(61, "style", "position:relative");
            builder.AddContent(62, ChildContent);
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    public class ProgressBarAnnotations : SfPart { }

    public class ProgressBarAnnotation : ComponentBase
    {
        [Parameter] public RenderFragment? ContentTemplate { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder) => builder.AddContent(0, ContentTemplate);
    }
}
