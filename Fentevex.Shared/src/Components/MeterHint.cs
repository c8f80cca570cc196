/*
 * Renders a hint for a meter field with its latest reading before the chosen moment. When a value
 * is entered for a later moment, the hint also shows how that value compares. Previous scans the
 * field's readings from the entries on every access, and BuildRenderTree reads it once per render.
 * Nothing is rendered when no earlier reading exists.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Fentevex.Core.Analytics;
using Fentevex.Core.Metering;
using Fentevex.Shared.Localization;
using Fentevex.Shared.Services;

namespace Fentevex.Shared.Components;

/// <summary>
/// Mostra la darrera lectura anterior al moment indicat.
/// </summary>
/// <remarks>
/// Si s'ha informat un valor posterior, indica si és més baix que aquella lectura o bé quant ha pujat
/// i, quan hi ha almenys un dia de diferència, el ritme diari.
/// </remarks>
public class MeterHint : ComponentBase
{
	[Inject]
	private IStringLocalizer<AppStrings> L { get; set; } = null!;


	[Parameter, EditorRequired]
	public FieldDto Field { get; set; } = null!;


	[Parameter, EditorRequired]
	public IReadOnlyList<EntryDto> Entries { get; set; } = [];


	[Parameter]
	public NodaTime.LocalDateTime At { get; set; }


	[Parameter]
	public decimal? Value { get; set; }


	private Reading? Previous
	{
		get
		{
			// Takes the last reading in series order whose timestamp is strictly before At; a
			// reading at exactly At is excluded.
			var last = Series.Readings(Field, Entries).LastOrDefault(r => r.At < At);
			// A result with the default timestamp stands for no match and becomes null, which
			// hides the whole hint.
			return last.At == default ? null : last;
		}
	}


	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		if (Previous is { } last)
		{
			builder.OpenElement(0, "p");
			builder.AddAttribute(1, "class", "meter-hint");
			{
				builder.OpenComponent<Icon>(2);
				builder.AddComponentParameter(3, "Name", "gauge");
				builder.AddComponentParameter(4, "Size", 16);
				builder.CloseComponent();
			}
			builder.AddMarkupContent(5, "\r\n        ");
			builder.OpenElement(6, "span");
			builder.AddAttribute(7, "class", "meter-hint__body");
			builder.OpenElement(8, "span");
			builder.AddContent(9, L["Meter_Previous", Display.Value(Field, last.Value), Display.Date(last.At.Date)]);
			builder.CloseElement();
			// The comparison runs only when a value is entered for a moment later than the
			// previous reading.
			if (Value is { } value && At > last.At)
			{
				var raised = value - last.Value;
				var days = PeriodMath.DaysBetween(last.At, At);
				// A drop, such as 95 after a previous 100, shows only the warning; no amount or
				// rate is rendered.
				if (raised < 0)
				{
					builder.OpenElement(10, "span");
					builder.AddAttribute(11, "class", "meter-hint__warning");
					builder.AddContent(12, L["Meter_Lower"]);
					builder.CloseElement();
				}
				else
				{
					builder.OpenElement(13, "span");
					builder.OpenElement(14, "strong");
					builder.AddContent(15, "+");
					builder.AddContent(16, Display.Value(Field, raised));
					builder.CloseElement();
					// The daily rate needs at least one day between the readings. A rise of 10
					// over 4 days shows 2.5 per day, formatted with at least one decimal even when
					// the field uses none.
					builder.AddContent(17, days >= 1
						? " · " + L["Meter_PerDay", Display.Value(Field, raised / (decimal)days, Math.Max(1, Field.EffectiveDecimals))]
						: string.Empty);
					builder.CloseElement();
				}
			}
			builder.CloseElement();
			builder.CloseElement();
		}
	}
}
