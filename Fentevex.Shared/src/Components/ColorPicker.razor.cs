/*
 * Renders a radio group of color chips, one for each ColorCatalog key, and reports a click through
 * ValueChanged with that key. Selection is derived from Value on each render, so the parent must
 * pass the new value back, as two-way binding does.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Fentevex.Core.Metering;
using Fentevex.Shared.Localization;
using Fentevex.Shared.Services;

namespace Fentevex.Shared.Components
{
    /// <summary>
    /// Palette chips; the stored value is the palette KEY (green, red, …) so the
    /// assignment survives a palette retuning. The swatches are drawn in the
    /// current palette.
    /// </summary>
    public class ColorPicker : ComponentBase
    {
        [Parameter] public string Value { get; set; } = "green";
        [Parameter] public EventCallback<string> ValueChanged { get; set; }
        [Parameter, EditorRequired] public string LabelId { get; set; } = string.Empty;

        [Inject] private IStringLocalizer<AppStrings> L { get; set; } = null!;
        [Inject] private ThemeState Theme { get; set; } = null!;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "color-picker");
            builder.AddAttribute(2, "role", "radiogroup");
            builder.AddAttribute(3, "aria-labelledby", LabelId);

            // Sequence numbers 4 to 16 repeat on every iteration, which the differ accepts.
            // Because no @key is set, chips are matched by their position in catalog order.
            foreach (var key in ColorCatalog.Keys)
            {
                // An ordinal comparison with Value, so a Value absent from the catalog leaves
                // every chip unchecked.
                var selected = key == Value;
                // Looks up the localized name by key, for example "green" looks up Color_green,
                // and uses it for both the aria-label and the tooltip.
                var name = L["Color_" + key].Value;

                builder.OpenElement(4, "button");
                builder.AddAttribute(5, "type", "button");
                builder.AddAttribute(6, "role", "radio");
                builder.AddAttribute(7, "aria-checked", selected ? "true" : "false");
                builder.AddAttribute(8, "aria-label", name);
                builder.AddAttribute(9, "title", name);
                builder.AddAttribute(10, "class", "color-picker__option " + (selected ? "is-selected" : null));
                builder.AddAttribute(11, "style", "--swatch: " + Theme.Palette.Accent(key));
                // Each iteration's key is a fresh variable, so every lambda reports the key of its
                // own chip.
                builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ValueChanged.InvokeAsync(key)));
                // Only the selected chip holds the check icon, the visible counterpart of
                // aria-checked.
                if (selected)
                {
                    builder.OpenComponent<Icon>(13);
                    builder.AddComponentParameter(14, "Name", "check");
                    builder.AddComponentParameter(15, "Size", 18);
                    builder.AddComponentParameter(16, "StrokeWidth", "2.5");
                    builder.CloseComponent();
                }
                builder.CloseElement();
            }

            builder.CloseElement();
        }
    }
}
