using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Fentevex.Core.Metering;
using Fentevex.Shared.Localization;

namespace Fentevex.Shared.Components;

/// <summary>
/// Graella de botons per a triar una icona del catàleg (<see cref="IconCatalog"/>).
/// </summary>
/// <remarks>
/// Cada botó fa de <c>radio</c> i porta com a <c>title</c>/<c>aria-label</c> el nom traduït de la icona,
/// la clau del qual és <c>"Icon_" + clau</c> als recursos. L'opció triada porta <c>aria-checked="true"</c>
/// i la classe <c>is-selected</c>.
/// </remarks>
public class IconPicker : ComponentBase
{
	/// <summary>
	/// Key of the selected icon, matched exactly against IconCatalog.Keys; a value not in the
	/// catalog leaves every option unchecked.
	/// </summary>
	[Parameter]
	public string Value { get; set; } = "gauge";


	[Parameter, EditorRequired]
	public string LabelId { get; set; } = string.Empty;


	[Parameter]
	public EventCallback<string> ValueChanged { get; set; }


	[Inject]
	private IStringLocalizer<AppStrings> L { get; set; } = null!;


	/// <summary>
	/// Only raises ValueChanged; Value changes once the parent passes the new key back in.
	/// </summary>
	private Task Select(string key)
		=> ValueChanged.InvokeAsync(key);


	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "icon-picker");
		builder.AddAttribute(2, "role", "radiogroup");
		builder.AddAttribute(3, "aria-labelledby", LabelId);
		{
			// Sequence numbers stay fixed inside the loop, so options are diffed by position;
			// reordering IconCatalog.Keys reuses the existing buttons.
			foreach (var key in IconCatalog.Keys)
			{
				var selected = key == Value;
				string title = L["Icon_" + key];
				builder.OpenElement(4, "button");
				builder.AddAttribute(5, "type", "button");
				builder.AddAttribute(6, "role", "radio");
				builder.AddAttribute(7, "aria-checked", selected ? "true" : "false");
				builder.AddAttribute(8, "aria-label", title);
				builder.AddAttribute(9, "title", title);
				// When not selected the interpolation yields a trailing space, which browsers
				// ignore in class lists.
				builder.AddAttribute(10, "class", $"icon-picker__option {(selected ? "is-selected" : null)}");
				builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Select(key)));
				builder.OpenComponent<Icon>(12);
				builder.AddComponentParameter(13, "Name", key);
				builder.AddComponentParameter(14, "Size", 22);
				builder.CloseComponent();
				builder.CloseElement();
			}
		}
		builder.CloseElement();
	}
}
