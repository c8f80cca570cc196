using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Fentevex.Core.Metering;
using Fentevex.Shared.Localization;
using Fentevex.Shared.Services;
using Syncfusion.Blazor;
using Syncfusion.Blazor.Charts;

namespace Fentevex.Shared.Components;

/// <summary>
/// Charts a list of metric points as a Syncfusion cartesian chart, or as a pie or doughnut.
/// </summary>
public class MetricChart : ComponentBase, IDisposable
{
	[Parameter, EditorRequired] public IReadOnlyList<ChartPoint> Points { get; set; } = Array.Empty<ChartPoint>();

	/// <summary>
	/// Drawn as a dashed line over the main series only when it has more than one point and the
	/// chart is not a horizontal bar.
	/// </summary>
	[Parameter] public IReadOnlyList<ChartPoint> Trend { get; set; }

	[Parameter] public ChartKind Kind { get; set; }

	[Parameter] public FieldDto Field { get; set; }

	/// <summary>
	/// Passed to the palette both for the accent fill and for the pie palette, and part of Key, so
	/// changing it recreates the view.
	/// </summary>
	[Parameter] public string Color { get; set; }

	/// <summary>
	/// Draws a dashed goal line on the value axis and can stretch the axis so the line stays in
	/// view.
	/// </summary>
	[Parameter] public double? Target { get; set; }

	[Parameter] public string SeriesName { get; set; }

	[Parameter] public string Height { get; set; } = "300px";

	/// <summary>
	/// Leaves each slice's own <c>Color</c> in place rather than recolouring it from the
	/// chart's palette.
	/// </summary>
	[Parameter] public bool KeepPointColors { get; set; }

	[Inject] private IStringLocalizer<AppStrings> L { get; set; }

	[Inject] private ThemeState Theme { get; set; }

	private ChartPalette Palette => Theme.Palette;
	/// <summary>
	/// One accent colour for the series fill, the spline border and the markers.
	/// </summary>
	private string Accent => Palette.Accent(Color);

	/// <summary>
	/// The view is recreated on a theme change rather than updated in place.
	/// </summary>
	private string Key => $"{Kind}-{Theme.IsDark}-{Color}";

	/// <summary>
	/// Whether the points carry their own colour.
	/// </summary>
	private bool UsesPointColors => Kind is ChartKind.Column or ChartKind.Bar;

	/// <summary>
	/// Whether each point gets a visible dot: always on the line-like kinds, and on the others
	/// only when there is a single point to show.
	/// </summary>
	private bool ShowMarkers => Kind switch
	{
		ChartKind.Line or ChartKind.StepLine or
		ChartKind.Area or ChartKind.Scatter => true,
		_ => Points.Count(static p => !p.IsSummary) <= 1
	};

	private double Radius => Kind is ChartKind.Column or ChartKind.Bar ? 4 : 0;

	/// <summary>
	/// The bottom corners of a bar stay square.
	/// </summary>
	private double BarRadius => 0;

	/// <summary>
	/// The lower end of the value axis.
	///
	/// <para>Column, bar and spline charts start at zero when no value is negative.
	/// Otherwise, when the goal lies below all the data, the axis reaches a tenth of
	/// the span below the goal so that the goal line stays visible.</para>
	/// </summary>
	private double? YMinimum
	{
		get
		{
			var nonNegative = Points.All(static p => p.Y is null or >= 0);
			// Column, bar and spline charts with no negative value start at zero, so the bars keep
			// a common baseline; every other case falls through to the goal rule below.
			if (Kind is ChartKind.Column or ChartKind.Bar or ChartKind.Spline && nonNegative)
			{
				return 0;
			}

			// Summary points are left out, so a summary row never drags the lower bound; points
			// without a value are gaps and do not count either.
			var values = Points.Where(static p => !p.IsSummary && p.Y is not null).Select(static p => p.Y!.Value).ToList();
			// Without a goal, with no values, or with a goal at or above the smallest value, the
			// chart picks its own minimum.
			if (Target is not { } t || values.Count == 0 || t >= values.Min())
			{
				return null;
			}

			// A tenth of the span as headroom below the target.
			var span = Math.Max(values.Max(), t) - t;
			// Example: values 40 and 80 with a goal of 20 give a span of 60 and a minimum of
			// floor(20 - 6) = 14.
			return Math.Floor(t - span * 0.1);
		}
	}

	/// <summary>
	/// The mirror of <see cref="YMinimum"/>: when the goal lies above all the data, the axis
	/// reaches a tenth of the span above the goal.
	/// </summary>
	private double? YMaximum
	{
		get
		{
			// Unlike YMinimum, summary points are counted here and only null values are skipped.
			var values = Points
				.Where(static p => p.Y is not null)
				.Select(static p => p.Y!.Value)
				.ToList();

			// The maximum is only set when the goal lies above every value; otherwise the chart
			// picks its own.
			if (Target is not { } t || values.Count == 0 || t <= values.Max())
			{
				return null;
			}

			// The span runs down to YMinimum when that lies below the data, so the headroom
			// matches the whole visible range. Example: values 10 and 30, goal 50, no minimum:
			// span 40, maximum ceil(50 + 4) = 54.
			var span = t - Math.Min(values.Min(), YMinimum ?? values.Min());
			return Math.Ceiling(t + span * 0.1);
		}
	}

	/// <summary>
	/// Paces the category axis explicitly.
	/// </summary>
	private double LabelInterval => Points.Count switch
	{
		<= 7 => 1,
		<= 12 => 2,
		_ => Math.Ceiling(Points.Count / 4.5)
	};

	/// <summary>
	/// Yes/no fields use whole numbers and Number fields use one decimal. For any other type, one
	/// decimal is shown only when some value below 10 in size has a fractional part, such as 2.5;
	/// otherwise whole numbers are shown.
	/// </summary>
	private string AxisFormat => Field?.Type switch
	{
		FieldType.YesNo => "N0",
		FieldType.Number => "N1",
		_ when Points.Any(static p => p.Y is { } v && Math.Abs(v) < 10 && v != Math.Floor(v)) => "N1",
		_ => "N0"
	};

	/// <summary>
	/// Pie and Doughnut never reach this switch, because BuildRenderTree draws them as an accumulation
	/// chart instead.
	/// </summary>
	private ChartSeriesType SeriesType => Kind switch
	{
		ChartKind.Bar => ChartSeriesType.Bar,
		ChartKind.Line => ChartSeriesType.Line,
		ChartKind.StepLine => ChartSeriesType.StepLine,
		ChartKind.Spline => ChartSeriesType.Spline,
		ChartKind.Area => ChartSeriesType.Area,
		ChartKind.Scatter => ChartSeriesType.Scatter,
		_ => ChartSeriesType.Column
	};

	/// <summary>
	/// The pie slices, coloured from the library palette unless <see cref="KeepPointColors"/>
	/// is set; the view is keyed on the theme &#8212; see <see cref="Key"/>.
	///
	/// <para>Points without a positive value are left out.</para>
	/// </summary>
	private IReadOnlyList<ChartPoint> Slices
	{
		get
		{
			var colors = Palette.Series(Color);
			// The palette index counts only the slices that are kept, so colours run on without
			// gaps where points were dropped.
			return Points
				.Where(static p => p.Y is > 0)
				.Select((p, i) => KeepPointColors ? p : p with { Color = colors[i % colors.Count] })
				.ToList();
		}
	}

	/// <summary>Raised for a click on a bar; the argument is the data point's own index.</summary>
	[Parameter] public EventCallback<int> OnSelect { get; set; }

	protected override void OnInitialized() => Theme.Changed += OnThemeChanged;

	/// <summary>
	/// The theme event may fire outside the renderer's context, so the re-render goes through
	/// InvokeAsync.
	/// </summary>
	private void OnThemeChanged() => _ = InvokeAsync(StateHasChanged);

	private Task OnPointClick(PointEventArgs args)
	{
		// Series 0 is the observed one; the trend overlay is decoration.
		if (args.SeriesIndex != 0)
		{
			return Task.CompletedTask;
		}

		return OnSelect.InvokeAsync((int)args.PointIndex);
	}

	/// <remarks>
	/// Identified by label rather than position: <see cref="Slices"/> drops slices without a
	/// positive value, so they do not number the same way <see cref="Points"/> does.
	/// </remarks>
	private void OnSliceClick(AccumulationPointEventArgs args)
	{
		// An index outside Slices gives null, and no selection is raised. When labels repeat, the
		// first point with that label is reported.
		var slice = Slices.ElementAtOrDefault(args.PointIndex);
		var index = slice is null ? -1 : Points.ToList().FindIndex(p => p.Label == slice.Label);
		if (index >= 0)
		{
			// This handler is synchronous, so the callback is marshalled through InvokeAsync and
			// is not awaited.
			_ = InvokeAsync(() => OnSelect.InvokeAsync(index));
		}
	}

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		// With no points at all, the localized message replaces the chart. A list that holds only
		// zero or negative values still draws an empty pie.
		if (Points.Count == 0)
		{
			builder.OpenElement(0, "p");
			builder.AddAttribute(1, "class", "chart-empty");
			builder.AddContent(2, L["Chart_Empty"].Value);
			builder.CloseElement();
			return;
		}

		if (Kind is ChartKind.Pie or ChartKind.Doughnut)
		{
			builder.OpenComponent<SfAccumulationChart>(3);
			builder.AddComponentParameter(4, "Theme", Palette.ChartTheme);
			builder.AddComponentParameter(5, "Background", "transparent");
			builder.AddComponentParameter(6, "Height", Height);
			builder.AddComponentParameter(7, "EnableAnimation", false);
			builder.AddComponentParameter(8, "Width", "100%");
			builder.AddAttribute(9, "ChildContent", (RenderFragment)BuildPieContent);
			// Keying on Key makes Blazor replace the chart when the kind, theme or colour changes,
			// rather than update it in place.
			builder.SetKey(Key);
			builder.CloseComponent();
			return;
		}

		builder.OpenComponent<SfChart>(10);
		builder.AddComponentParameter(11, "Theme", Palette.ChartTheme);
		builder.AddComponentParameter(12, "Background", "transparent");
		builder.AddComponentParameter(13, "Height", Height);
		builder.AddComponentParameter(14, "Width", "100%");
		builder.AddComponentParameter(15, "EnableAnimation", false);
		// A horizontal bar is the column series drawn with its axes swapped.
		builder.AddComponentParameter(16, "IsTransposed", Kind == ChartKind.Bar);
		builder.AddAttribute(17, "ChildContent", (RenderFragment)BuildChartContent);
		builder.SetKey(Key);
		builder.CloseComponent();
	}

	private void BuildPieContent(RenderTreeBuilder builder)
	{
		builder.OpenComponent<AccumulationChartEvents>(0);
		builder.AddComponentParameter(1, "OnPointClick", (Action<AccumulationPointEventArgs>)OnSliceClick);
		builder.CloseComponent();

		builder.OpenComponent<AccumulationChartSeriesCollection>(2);
		builder.AddAttribute(3, "ChildContent", (RenderFragment)(series =>
		{
			series.OpenComponent<AccumulationChartSeries>(4);
			// Bound to Slices, not Points, so pie indices count only the positive slices.
			// OnSliceClick maps them back.
			series.AddComponentParameter(5, "DataSource", (IEnumerable<object>)Slices);
			series.AddComponentParameter(6, "XName", "Label");
			series.AddComponentParameter(7, "YName", "Y");
			// Without KeepPointColors, every slice's colour comes from the palette set in Slices.
			series.AddComponentParameter(8, "PointColorMapping", "Color");
			series.AddComponentParameter(9, "TooltipMappingName", "Tooltip");
			series.AddComponentParameter(10, "InnerRadius", Kind == ChartKind.Doughnut ? "58%" : "0%");
			series.AddComponentParameter(11, "Radius", "80%");
			series.AddAttribute(12, "ChildContent", (RenderFragment)(slice =>
			{
				slice.OpenComponent<AccumulationChartSeriesBorder>(13);
				slice.AddComponentParameter(14, "Width", 2d);
				// The slice border takes the card background colour for the theme, so the gaps
				// between slices show as spacing.
				slice.AddComponentParameter(15, "Color", Palette.IsDark ? "#0E262C" : "#FCFEFD");
				slice.CloseComponent();

				slice.OpenComponent<AccumulationDataLabelSettings>(16);
				slice.AddComponentParameter(17, "Visible", true);
				slice.AddComponentParameter(18, "Name", "Text");
				slice.AddComponentParameter(19, "Position", AccumulationLabelPosition.Outside);
				slice.AddAttribute(20, "ChildContent", (RenderFragment)(label =>
				{
					label.OpenComponent<AccumulationChartDataLabelFont>(21);
					label.AddComponentParameter(22, "Color", Palette.Text);
					label.AddComponentParameter(23, "Size", "12px");
					label.AddComponentParameter(24, "FontFamily", "Nunito Sans");
					label.CloseComponent();

					label.OpenComponent<AccumulationChartConnector>(25);
					label.AddComponentParameter(26, "Color", Palette.Muted);
					label.CloseComponent();
				}));
				slice.CloseComponent();
			}));
			series.CloseComponent();
		}));
		builder.CloseComponent();

		builder.OpenComponent<AccumulationChartLegendSettings>(27);
		builder.AddComponentParameter(28, "Visible", false);
		builder.CloseComponent();

		builder.OpenComponent<AccumulationChartTooltipSettings>(29);
		builder.AddComponentParameter(30, "Enable", true);
		// ${point.tooltip} reads each point's Tooltip field, which TooltipMappingName binds.
		builder.AddComponentParameter(31, "Format", "${point.x}: <b>${point.tooltip}</b>");
		builder.CloseComponent();
	}

	private void BuildChartContent(RenderTreeBuilder builder)
	{
		builder.OpenComponent<ChartEvents>(0);
		builder.AddComponentParameter(1, "OnPointClick", EventCallback.Factory.Create<PointEventArgs>(this, OnPointClick));
		builder.CloseComponent();

		builder.OpenComponent<ChartArea>(2);
		builder.AddAttribute(3, "ChildContent", (RenderFragment)(area =>
		{
			area.OpenComponent<ChartAreaBorder>(4);
			area.AddComponentParameter(5, "Width", 0d);
			area.CloseComponent();
		}));
		builder.CloseComponent();

		builder.OpenComponent<ChartPrimaryXAxis>(6);
		builder.AddComponentParameter(7, "ValueType", Syncfusion.Blazor.Charts.ValueType.Category);
		builder.AddComponentParameter(8, "LabelIntersectAction", LabelIntersectAction.Hide);
		builder.AddComponentParameter(9, "EdgeLabelPlacement", EdgeLabelPlacement.Shift);
		// The explicit interval thins the labels on long series. Overlaps that remain are hidden.
		builder.AddComponentParameter(10, "Interval", LabelInterval);
		builder.AddAttribute(11, "ChildContent", (RenderFragment)(axis =>
		{
			axis.OpenComponent<ChartAxisMajorGridLines>(12);
			axis.AddComponentParameter(13, "Width", 0d);
			axis.CloseComponent();

			axis.OpenComponent<ChartAxisMajorTickLines>(14);
			axis.AddComponentParameter(15, "Width", 0d);
			axis.CloseComponent();

			axis.OpenComponent<ChartAxisLabelStyle>(16);
			axis.AddComponentParameter(17, "Color", Palette.Text);
			axis.AddComponentParameter(18, "Size", "12px");
			axis.AddComponentParameter(19, "FontFamily", "Nunito Sans");
			axis.CloseComponent();

			axis.OpenComponent<ChartAxisLineStyle>(20);
			axis.AddComponentParameter(21, "Color", Palette.GridLine);
			axis.CloseComponent();
		}));
		builder.CloseComponent();

		builder.OpenComponent<ChartPrimaryYAxis>(22);
		builder.AddComponentParameter(23, "LabelFormat", AxisFormat);
		builder.AddComponentParameter(24, "Minimum", YMinimum);
		builder.AddComponentParameter(25, "Maximum", YMaximum);
		// Round padding may widen the range only when Minimum or Maximum is left null.
		builder.AddComponentParameter(26, "RangePadding", ChartRangePadding.Round);
		builder.AddAttribute(27, "ChildContent", (RenderFragment)BuildYAxisContent);
		builder.CloseComponent();

		builder.OpenComponent<ChartSeriesCollection>(28);
		builder.AddAttribute(29, "ChildContent", (RenderFragment)BuildSeries);
		builder.CloseComponent();

		builder.OpenComponent<ChartTooltipSettings>(30);
		builder.AddComponentParameter(31, "Enable", true);
		builder.AddComponentParameter(32, "Format", "${point.x}: <b>${point.tooltip}</b>");
		builder.CloseComponent();

		builder.OpenComponent<ChartLegendSettings>(33);
		builder.AddComponentParameter(34, "Visible", false);
		builder.CloseComponent();
	}

	private void BuildYAxisContent(RenderTreeBuilder axis)
	{
		axis.OpenComponent<ChartAxisMajorGridLines>(0);
		axis.AddComponentParameter(1, "Color", Palette.GridLine);
		axis.CloseComponent();

		axis.OpenComponent<ChartAxisLineStyle>(2);
		axis.AddComponentParameter(3, "Width", 0d);
		axis.CloseComponent();

		axis.OpenComponent<ChartAxisMajorTickLines>(4);
		axis.AddComponentParameter(5, "Width", 0d);
		axis.CloseComponent();

		axis.OpenComponent<ChartAxisLabelStyle>(6);
		axis.AddComponentParameter(7, "Color", Palette.Text);
		axis.AddComponentParameter(8, "Size", "12px");
		axis.AddComponentParameter(9, "FontFamily", "Nunito Sans");
		axis.CloseComponent();

		if (Target is { } target)
		{
			axis.OpenComponent<ChartStriplines>(10);
			axis.AddAttribute(11, "ChildContent", (RenderFragment)(lines =>
			{
				lines.OpenComponent<ChartStripline>(12);
				// With SizeType Pixel, this draws a 2-pixel band starting at the goal value and
				// acting as the goal line.
				lines.AddComponentParameter(13, "Start", target);
				lines.AddComponentParameter(14, "Size", 2d);
				lines.AddComponentParameter(15, "SizeType", SizeType.Pixel);
				lines.AddComponentParameter(16, "Color", Palette.Goal);
				lines.AddComponentParameter(17, "DashArray", "6,4");
				lines.AddComponentParameter(18, "ZIndex", ZIndex.Over);
				lines.AddComponentParameter(19, "Text", L["Chart_Goal"].Value);
				lines.AddComponentParameter(20, "HorizontalAlignment", Anchor.End);
				lines.AddComponentParameter(21, "VerticalAlignment", Anchor.Start);
				lines.AddAttribute(22, "ChildContent", (RenderFragment)(text =>
				{
					text.OpenComponent<ChartStriplineTextStyle>(23);
					text.AddComponentParameter(24, "Color", Palette.Goal);
					text.AddComponentParameter(25, "Size", "11px");
					text.AddComponentParameter(26, "FontFamily", "Nunito Sans");
					text.CloseComponent();
				}));
				lines.CloseComponent();
			}));
			axis.CloseComponent();
		}
	}

	private void BuildSeries(RenderTreeBuilder builder)
	{
		builder.OpenComponent<ChartSeries>(0);
		builder.AddComponentParameter(1, "DataSource", (IEnumerable<object>)Points);
		builder.AddComponentParameter(2, "XName", "Label");
		builder.AddComponentParameter(3, "YName", "Y");
		builder.AddComponentParameter(4, "Name", SeriesName);
		// Only column and bar charts colour each point. Other kinds fill the whole series with
		// Accent.
		builder.AddComponentParameter(5, "PointColorMapping", UsesPointColors ? "Color" : null);
		builder.AddComponentParameter(6, "Fill", Accent);
		builder.AddComponentParameter(7, "TooltipMappingName", "Tooltip");
		builder.AddComponentParameter(8, "Type", SeriesType);
		builder.AddComponentParameter(9, "Width", 2.5);
		// A spline is drawn faint with a solid 2.5 border, so it reads as a line with a soft fill.
		builder.AddComponentParameter(10, "Opacity", Kind == ChartKind.Spline ? 0.35 : 1d);
		builder.AddComponentParameter(11, "ColumnWidth", 0.7);
		builder.AddAttribute(12, "ChildContent", (RenderFragment)(series =>
		{
			series.OpenComponent<ChartSeriesBorder>(13);
			series.AddComponentParameter(14, "Width", Kind == ChartKind.Spline ? 2.5 : 0d);
			series.AddComponentParameter(15, "Color", Accent);
			series.CloseComponent();

			series.OpenComponent<ChartCornerRadius>(16);
			series.AddComponentParameter(17, "TopLeft", Radius);
			series.AddComponentParameter(18, "TopRight", Radius);
			series.AddComponentParameter(19, "BottomLeft", BarRadius);
			series.AddComponentParameter(20, "BottomRight", BarRadius);
			series.CloseComponent();

			series.OpenComponent<ChartMarker>(21);
			series.AddComponentParameter(22, "Visible", ShowMarkers);
			series.AddComponentParameter(23, "Width", 7d);
			series.AddComponentParameter(24, "Height", 7d);
			series.AddComponentParameter(25, "Fill", Accent);
			series.AddAttribute(26, "ChildContent", (RenderFragment)(marker =>
			{
				marker.OpenComponent<ChartMarkerBorder>(27);
				marker.AddComponentParameter(28, "Width", 0d);
				marker.CloseComponent();
			}));
			series.CloseComponent();

			series.OpenComponent<ChartEmptyPointSettings>(29);
			// Points with a null Y leave a gap, not a zero.
			series.AddComponentParameter(30, "Mode", EmptyPointMode.Gap);
			series.CloseComponent();
		}));
		builder.CloseComponent();

		// A single trend point cannot draw a line, and the trend is never drawn on a transposed
		// bar chart.
		if (Trend is { Count: > 1 } && Kind != ChartKind.Bar)
		{
			builder.OpenComponent<ChartSeries>(31);
			builder.AddComponentParameter(32, "DataSource", (IEnumerable<object>)Trend);
			builder.AddComponentParameter(33, "XName", "Label");
			builder.AddComponentParameter(34, "YName", "Y");
			builder.AddComponentParameter(35, "Name", L["Chart_Trend"].Value);
			builder.AddComponentParameter(36, "TooltipMappingName", "Tooltip");
			builder.AddComponentParameter(37, "Type", ChartSeriesType.Line);
			builder.AddComponentParameter(38, "Fill", Palette.Trend);
			builder.AddComponentParameter(39, "Width", 1.5);
			builder.AddComponentParameter(40, "DashArray", "4,4");
			builder.AddComponentParameter(41, "EnableTooltip", true);
			builder.AddComponentParameter(42, "Opacity", 0.8);
			builder.CloseComponent();
		}
	}

	/// <summary>
	/// Removes the handler from ThemeState so the component is not kept alive or re-rendered after
	/// it is disposed.
	/// </summary>
	public void Dispose() => Theme.Changed -= OnThemeChanged;
}
