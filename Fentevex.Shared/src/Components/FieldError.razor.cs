using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Fentevex.Shared.Localization;

namespace Fentevex.Shared.Components;

/// <summary>
/// The inline error under one field.
/// Clearing the bag when the value becomes valid is what removes the message.
/// </summary>
public class FieldError : ComponentBase
{
    [Inject] private IStringLocalizer<AppStrings> L { get; set; } = default!;

    [Parameter, EditorRequired] public string Field { get; set; } = string.Empty;

    /// <summary>Field name → error codes, as <see cref="ValidationResult.Errors" />.</summary>
    [Parameter, EditorRequired] public IReadOnlyDictionary<string, string[]> Errors { get; set; } =
        new Dictionary<string, string[]>();

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // A field missing from the bag, or with an empty code list, renders no element at all.
        if (!Errors.TryGetValue(Field, out var codes) || codes.Length == 0)
        {
            return;
        }

        builder.OpenElement(0, "p");
        // The id is "<Field>-error", so an input can point to it from its aria-describedby.
        builder.AddAttribute(1, "id", Field + "-error");
        builder.AddAttribute(2, "class", "field-error");
        builder.AddAttribute(3, "role", "alert");
        // Each code looks up "Validation_<code>"; several messages are joined with spaces into one
        // line.
        builder.AddContent(4, string.Join(" ", codes.Select(code => L["Validation_" + code].Value)));
        builder.CloseElement();
    }
}
