/*
 * Draws a fixed 22-pixel line icon for a chart kind as inline SVG and picks the shapes with a
 * switch on Kind. The outer svg sets the stroke styling once, so every variant inherits the
 * currentColor stroke, the 1.5 width and the round caps and joins.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Fentevex.Core.Metering;

namespace Fentevex.Shared.Components;

/// <summary>The small line icon for <see cref="ChartKind"/> – the chart-type painting.</summary>
public class ChartKindIcon : ComponentBase
{
    /// <summary>
    /// Without a value the enum's default applies, and a Kind that matches no case below leaves the
    /// svg empty.
    /// </summary>
    [Parameter][EditorRequired] public ChartKind Kind { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "svg");
        builder.AddAttribute(1, "class", "icon");
        builder.AddAttribute(2, "width", "22");
        builder.AddAttribute(3, "height", "22");
        builder.AddAttribute(4, "viewBox", "0 0 24 24");
        builder.AddAttribute(5, "fill", "none");
        builder.AddAttribute(6, "stroke", "currentColor");
        builder.AddAttribute(7, "stroke-width", "1.5");
        builder.AddAttribute(8, "stroke-linecap", "round");
        builder.AddAttribute(9, "stroke-linejoin", "round");
        // The aria-hidden attribute and focusable set to false mark the icon as decorative, so any
        // accessible label must come from the surrounding control.
        builder.AddAttribute(10, "aria-hidden", "true");
        builder.AddAttribute(11, "focusable", "false");

        // Each case uses its own sequence number, from 12 to 20, so a change of Kind swaps the
        // markup frame instead of diffing one drawing against another.
        switch (Kind)
        {
            case ChartKind.Column:
                // Column draws a baseline with three vertical bars, and Bar below draws a left
                // axis with the same three bars laid horizontally.
                builder.AddMarkupContent(12, "<path d=\"M3 21h18\"></path><rect x=\"5\" y=\"11\" width=\"3\" height=\"10\" rx=\"1\"></rect><rect x=\"10.5\" y=\"5\" width=\"3\" height=\"16\" rx=\"1\"></rect><rect x=\"16\" y=\"14\" width=\"3\" height=\"7\" rx=\"1\"></rect>");
                break;
            case ChartKind.Bar:
                builder.AddMarkupContent(13, "<path d=\"M3 3v18\"></path><rect x=\"3\" y=\"5\" width=\"10\" height=\"3\" rx=\"1\"></rect><rect x=\"3\" y=\"10.5\" width=\"16\" height=\"3\" rx=\"1\"></rect><rect x=\"3\" y=\"16\" width=\"7\" height=\"3\" rx=\"1\"></rect>");
                break;
            case ChartKind.Line:
                // Line, Spline, Area, StepLine and Scatter share the same axis corner path and
                // differ only in the series drawn over it.
                builder.AddMarkupContent(14, "<path d=\"M3 3v18h18\"></path><path d=\"m6 16 4-5 4 3 5-7\"></path>");
                break;
            case ChartKind.Spline:
                builder.AddMarkupContent(15, "<path d=\"M3 3v18h18\"></path><path d=\"M6 16c2-6 4-6 6-3s4 2 7-6\"></path>");
                break;
            case ChartKind.Area:
                // The area fill uses currentColor at 0.25 opacity, so it reads lighter than the
                // stroke outline.
                builder.AddMarkupContent(16, "<path d=\"M3 3v18h18\"></path><path d=\"M6 18v-3c2-5 4-5 6-2s4 2 7-5v10z\" fill=\"currentColor\" fill-opacity=\"0.25\"></path>");
                break;
            case ChartKind.StepLine:
                builder.AddMarkupContent(17, "<path d=\"M3 3v18h18\"></path><path d=\"M6 16h4v-5h4v3h5V7\"></path>");
                break;
            case ChartKind.Scatter:
                builder.AddMarkupContent(18, "<path d=\"M3 3v18h18\"></path><circle cx=\"8\" cy=\"15\" r=\"1.3\" fill=\"currentColor\"></circle><circle cx=\"12\" cy=\"11\" r=\"1.3\" fill=\"currentColor\"></circle><circle cx=\"15\" cy=\"14\" r=\"1.3\" fill=\"currentColor\"></circle><circle cx=\"18\" cy=\"7\" r=\"1.3\" fill=\"currentColor\"></circle>");
                break;
            case ChartKind.Pie:
                // Pie and Doughnut draw no axis lines.
                builder.AddMarkupContent(19, "<path d=\"M21 12A9 9 0 1 1 12 3v9z\"></path><path d=\"M15 2.5A9 9 0 0 1 21.5 9H15z\"></path>");
                break;
            case ChartKind.Doughnut:
                builder.AddMarkupContent(20, "<circle cx=\"12\" cy=\"12\" r=\"9\"></circle><circle cx=\"12\" cy=\"12\" r=\"4\"></circle><path d=\"M12 3v5M21 12h-5\"></path>");
                break;
        }

        builder.CloseElement();
    }
}
