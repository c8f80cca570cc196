/*
 * Renders a category's icon inside a span whose CSS variable --cat carries the category color,
 * resolved through the current theme palette.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Fentevex.Shared.Services;

namespace Fentevex.Shared.Components;

public class CategoryIcon : ComponentBase
{
    [Parameter][EditorRequired] public string Icon { get; set; } = "gauge";
    [Parameter] public string Size { get; set; } = "md";

    /// <summary>The stored category color; rendered through the active theme.</summary>
    [Parameter] public string? Color { get; set; }

    [Parameter] public bool OnDark { get; set; }

    /// <summary>
    /// Sets the pixel size of the inner Icon: "sm" gives 16, "lg" gives 30, and "md" or any other
    /// value gives 24.
    /// </summary>
    private int IconSize => Size switch { "sm" => 16, "lg" => 30, _ => 24 };

    [Inject] private ThemeState Theme { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "cat-icon cat-icon--" + Size + " " + (OnDark ? "cat-icon--on-dark" : null));
        // The stored value is passed through the palette on every render, so the swatch color
        // follows the active theme whenever this component re-renders.
        builder.AddAttribute(2, "style", "--cat: " + Theme.Palette.Accent(Color));
        builder.AddAttribute(3, "aria-hidden", "true");
        builder.OpenComponent<Icon>(4);
        builder.AddComponentParameter(5, "Name", Icon);
        builder.AddComponentParameter(6, "Size", IconSize);
        builder.CloseComponent();
        builder.CloseElement();
    }
}
