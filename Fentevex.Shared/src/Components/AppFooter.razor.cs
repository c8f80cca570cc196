/*
 * Renders the app footer, which is a fixed inline SVG logo followed by a localized footer line.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Fentevex.Shared.Localization;

namespace Fentevex.Shared.Components;

public class AppFooter : ComponentBase
{
    /// <summary>
    /// Raw SVG that AddMarkupContent inserts verbatim, without escaping, so it must stay
    /// well-formed. The aria-hidden attribute and focusable set to false keep the logo out of the
    /// accessibility tree and the tab order. The gradient inside declares an id, and ids share one
    /// namespace across the whole host page, like the component ids in the downloads section.
    /// </summary>
    private const string LogoMarkup =
        "<svg class=\"app-footer__logo\" viewBox=\"0 0 500 495.8\" aria-hidden=\"true\" focusable=\"false\"><defs><linearGradient id=\"asGrad\" x1=\"0\" y1=\"-1557.02\" x2=\"500\" y2=\"-1557.02\" gradientTransform=\"translate(0 -1309.12) scale(1 -1)\" gradientUnits=\"userSpaceOnUse\"><stop offset=\"0\" stop-color=\"#1e9375\"></stop>\r\n                <stop offset=\"1\" stop-color=\"#323161\"></stop></linearGradient></defs>\r\n        "
        + "<path class=\"asc-3\" d=\"M119.64,190.42c-2.3-1.6-2.48-5.14-.35-6.91,11.7-9.75,31.02-22.86,42.54-26.94,12.94-4.79,27.12-7.09,42.18-7.09s20.56,1.77,29.24,5.32c8.51,3.54,15.77,8.51,21.8,14.71,6.03,6.38,10.63,13.82,13.82,22.69,3.19,8.68,4.79,18.26,4.79,28.71v114.85h-22.33c-4.61,0-8.15-.71-10.63-1.950-2.48-1.24-4.43-4.08-6.03-8.15l-3.9-11.7c-4.61,4.08-9.04,7.62-13.47,10.63-4.25,3.01-8.68,5.67-13.29,7.62-4.61,2.13-9.57,3.54-14.89,4.79-5.32,1.06-11.17,1.6-17.55,1.6s-15.42-1.06-21.980-3.19c-6.56-2.13-12.23-5.32-17.02-9.39-4.79-4.25-8.51-9.39-10.99-15.77-2.66-6.2-3.9-13.470-3.9-21.62s1.77-13.47,5.14-20.21c3.37-6.74,9.22-12.76,17.55-18.26,8.33-5.49,19.5-10.1,33.32-13.65,13.82-3.54,31.19-5.67,52.11-6.2v-9.39c0-11.52-2.48-19.85-7.27-25.17-4.79-5.32-11.88-7.98-20.91-7.98s-12.41.71-16.84,2.3c-4.43,1.6-8.51,3.37-11.7,5.14-3.37,1.77-6.56,3.54-9.57,5.14-3.01,1.6-5.85,1.95-9.75,1.95s-6.38-1.24-9.04-2.13c-3.9-1.42-15.42-5.49-18.08-7.62l-2.84-1.95-.18-.18Z\"></path>\r\n        "
        + "<path class=\"asc-2\" d=\"M375.04,279.22c-18.96-31.9-65.4-23.22-88.8-41.83-15.42-21.27,15.24-31.19,31.9-24.46,26.94,9.75,30.31,22.51,62.03-.53,0,0,1.6-1.95,1.6-2.66s-.71-2.3-.89-2.48c-2.84-3.9-14.18-10.99-16.13-12.58-13.12-11.17-42.18-21.09-59.02-21.09-43.07-3.19-82.95,35.63-66.29,78.7,2.84,7.62,27.83,53.53,27.83,53.53,4.79,15.6-29.07,5.67-30.13,5.67-7.27-1.06-6.74,3.54-6.74,3.54,28,84.72,190.36,47.5,144.63-35.8h0Z\"></path>\r\n        "
        + "<path class=\"asc-5\" d=\"M458.17,152.49s-40.94-57.96-103.33-104.22C305.92,11.94,271.36,2.9,258.77.6c-3.19-.53-6.38-.71-9.75-.53-56.89,3.72-125.49,65.05-125.49,65.05C123.54,65.11.18,175.71,0,247.85c0,72.14,114.14,173.87,114.14,173.87,0,0,90.75,84.37,146.4,73.02,55.65-11.34,85.08-40.06,134.88-82.77,49.81-42.72,81.18-97.84,81.18-97.84,0,0,23.4-35.27,23.4-69.66s-41.83-92.17-41.83-92.17v.18ZM448.42,307.94s-26.59,46.61-68.77,82.77c-42.18,36.16-67,60.44-114.14,70.01-47.15,9.57-124.07-61.86-124.07-61.86,0,0-96.77-86.14-96.6-147.29,0-61.15,104.57-154.73,104.570-154.73,0,0,57.96-51.93,106.17-55.12,2.66-.18,5.49,0,8.15.35,10.63,1.95,39.88,9.57,81.35,40.23,52.82,39.35,87.56,88.27,87.56,88.27,0,0,35.45,48.74,35.45,77.99s-19.85,59.02-19.85,59.02l.18.35Z\"></path></svg>\r\n    ";

    /// <summary>
    /// Resolved through the current culture, so the footer line follows the active language at each
    /// render.
    /// </summary>
    [Inject] private IStringLocalizer<AppStrings> L { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Fixed sequence numbers from 0 to 4 follow source order, which lets the render tree
        // differ match frames between renders.
        builder.OpenElement(0, "footer");
        builder.AddAttribute(1, "class", "app-footer");
        // Added as one markup frame ahead of the text span, so the renderer treats the logo as
        // opaque HTML and creates no components or event bindings inside it.
        builder.AddMarkupContent(2, LogoMarkup);
        builder.OpenElement(3, "span");
        builder.AddContent(4, L["Footer_Text"].Value);
        builder.CloseElement();
        builder.CloseElement();
    }
}
