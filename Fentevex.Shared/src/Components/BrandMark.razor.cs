/*
 * Draws the product mark as a decorative inline SVG inside a span, styled by size and inverse
 * modifier classes.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Fentevex.Shared.Components;

public class BrandMark : ComponentBase
{
    [Parameter] public string Size { get; set; } = "md";
    [Parameter] public bool Inverse { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        // Size is pasted into the class, so "lg" yields brand-mark--lg, and a false Inverse adds
        // null, which leaves only a trailing space. The SVG strokes in currentColor, so it follows
        // the span's text color.
        builder.AddAttribute(1, "class", "brand-mark brand-mark--" + Size + " " + (Inverse ? "brand-mark--inverse" : null));
        builder.AddAttribute(2, "aria-hidden", "true");
        builder.AddMarkupContent(3,
            "<svg viewBox=\"0 0 24 24\" focusable=\"false\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2.2\" stroke-linecap=\"round\" stroke-linejoin=\"round\">"
            + "<path d=\"M4.2 17.5a8.6 8.6 0 1 1 15.6 0\"></path>\r\n        "
            + "<path d=\"m12 14.2 4.3-4.6\"></path>\r\n        "
            + "<circle cx=\"12\" cy=\"14.2\" r=\"1.3\" fill=\"currentColor\" stroke=\"none\"></circle></svg>");
        builder.CloseElement();
    }
}
