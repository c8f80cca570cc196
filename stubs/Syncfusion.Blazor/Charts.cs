// Stand-in for Syncfusion.Blazor.Charts: a cartesian chart and an accumulation (pie) chart drawn as
// plain SVG from the series' DataSource, read by XName and YName. Every point can be clicked and
// raises OnPointClick with its series and point index.
using System.Globalization;
using System.Text;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Syncfusion.Blazor.Charts
{
    public enum ChartSeriesType { Column, Bar, Line, Spline, Area, StepLine, Scatter, SplineArea, StackingBar100, StackingColumn100 }
    public enum ValueType { Double, Category }
    public enum LabelIntersectAction { None, Hide }
    public enum EdgeLabelPlacement { None, Shift }
    public enum ChartRangePadding { Auto, Round }
    public enum SizeType { Auto, Pixel }
    public enum ZIndex { Behind, Over }
    public enum Anchor { Start, Middle, End }
    public enum EmptyPointMode { Gap, Zero }
    public enum AccumulationLabelPosition { Inside, Outside }

    public class PointEventArgs
    {
        public int SeriesIndex { get; set; }

        public int PointIndex { get; set; }
    }

    public class AccumulationPointEventArgs
    {
        public int PointIndex { get; set; }
    }

    /// <summary>A part that belongs to the chart it sits in.</summary>
    public abstract class ChartPart<TChart> : SfPart, IDisposable where TChart : class
    {
        protected TChart? Chart => Host as TChart;

        public virtual void Dispose()
        {
        }
    }

    public class SfChart : SfHost
    {
        private const double W = 600, H = 260, Left = 52, Right = 14, Top = 14, Bottom = 30;

        internal readonly List<ChartSeries> Series = [];
        internal readonly List<ChartStripline> Striplines = [];
        internal ChartEvents? Events;
        internal ChartPrimaryXAxis? XAxis;
        internal ChartPrimaryYAxis? YAxis;

        /// <summary>
        /// Theme and EnableAnimation are stored but never read in this stub, so no theme styling or
        /// animation is applied, unlike the Syncfusion chart, which styles itself by Theme.
        /// </summary>
        [Parameter] public Theme Theme { get; set; }
        [Parameter] public string? Background { get; set; }
        [Parameter] public string? Height { get; set; }
        [Parameter] public string? Width { get; set; }
        [Parameter] public bool EnableAnimation { get; set; }
        [Parameter] public bool IsTransposed { get; set; }

        protected override void Draw(RenderTreeBuilder builder)
        {
            var series = Series.Where(s => s.DataSource is not null).ToList();
            // The category axis is the first series' points in order; the others are placed by label.
            var labels = series.Take(1).SelectMany(s => s.DataSource!.Select(p => Read(p, s.XName)?.ToString() ?? "")).ToList();
            var values = series.SelectMany(s => s.DataSource!.Select(p => Number(Read(p, s.YName)))).OfType<double>()
                .Concat(Striplines.Select(l => l.Start)).ToList();
            var bars = series.Any(s => s.Type is ChartSeriesType.Column or ChartSeriesType.Bar);
            var horizontal = IsTransposed || series.Any(s => s.Type == ChartSeriesType.Bar);

            var lo = YAxis?.Minimum ?? (values.Count == 0 ? 0 : bars ? Math.Min(0, values.Min()) : values.Min());
            var hi = YAxis?.Maximum ?? (values.Count == 0 ? 1 : values.Max());
            if (hi <= lo) hi = lo + 1;
            if (YAxis?.Maximum is null) hi += (hi - lo) * 0.05;
            if (YAxis?.Minimum is null && lo != 0) lo -= (hi - lo) * 0.05;

            var n = Math.Max(labels.Count, 1);
            var across = horizontal ? H - Top - Bottom : W - Left - Right;
            var along = horizontal ? W - Left - Right : H - Top - Bottom;
            double Slot(int i) => across / n * (i + 0.5);
            double Scale(double v) => (Math.Clamp(v, lo, hi) - lo) / (hi - lo) * along;
            (double X, double Y) At(int i, double v) => horizontal
                ? (Left + Scale(v), Top + Slot(i))
                : (Left + Slot(i), H - Bottom - Scale(v));
            var zero = Math.Clamp(0, lo, hi);

            builder.OpenElement(0, "svg");
            builder.AddAttribute(1, "class", "sf-chart");
            builder.AddAttribute(2, "viewBox", $"0 0 {F(W)} {F(H)}");
            builder.AddAttribute(3, "style", $"width:{Width ?? "100%"};height:{Height ?? "300px"};background:{Background}");
            builder.AddAttribute(4, "role", "img");

            // The value axis: five labels from the lower to the upper end.
            var culture = CultureInfo.CurrentCulture;
            for (var t = 0; t <= 4; t++)
            {
                var v = lo + (hi - lo) * t / 4;
                var (x, y) = horizontal ? (Left + Scale(v), H - Bottom + 16) : (Left - 6, H - Bottom - Scale(v));
                builder.OpenElement(10, "text");
                builder.SetKey("y" + t);
                builder.AddAttribute(11, "x", F(x));
                builder.AddAttribute(12, "y", F(y));
                builder.AddAttribute(13, "class", "sf-chart__axis-label");
                builder.AddAttribute(14, "text-anchor", horizontal ? "middle" : "end");
                builder.AddContent(15, v.ToString(YAxis?.LabelFormat ?? "N0", culture));
                builder.CloseElement();
            }

            // The category axis, thinned to every interval-th label.
            var interval = Math.Max(1, (int)(XAxis?.Interval ?? 1));
            for (var i = 0; i < labels.Count; i += interval)
            {
                var (x, y) = horizontal ? (Left - 6, Top + Slot(i) + 4) : (Left + Slot(i), H - Bottom + 16);
                builder.OpenElement(20, "text");
                builder.SetKey("x" + i);
                builder.AddAttribute(21, "x", F(x));
                builder.AddAttribute(22, "y", F(y));
                builder.AddAttribute(23, "class", "sf-chart__axis-label");
                builder.AddAttribute(24, "text-anchor", horizontal ? "end" : "middle");
                builder.AddContent(25, labels[i]);
                builder.CloseElement();
            }

            for (var s = 0; s < series.Count; s++)
            {
                DrawSeries(builder, series[s], Series.IndexOf(series[s]), labels, At, zero, across / n, horizontal);
            }

            foreach (var line in Striplines)
            {
                var (x1, y1) = horizontal ? (Left + Scale(line.Start), Top) : (Left, H - Bottom - Scale(line.Start));
                var (x2, y2) = horizontal ? (x1, H - Bottom) : (W - Right, y1);
                builder.OpenElement(60, "line");
                builder.AddAttribute(61, "class", "sf-chart__stripline");
                builder.AddAttribute(62, "x1", F(x1));
                builder.AddAttribute(63, "y1", F(y1));
                builder.AddAttribute(64, "x2", F(x2));
                builder.AddAttribute(65, "y2", F(y2));
                builder.AddAttribute(66, "stroke", line.Color);
                builder.AddAttribute(67, "stroke-width", F(line.Size));
                builder.AddAttribute(68, "stroke-dasharray", line.DashArray);
                builder.CloseElement();
                builder.OpenElement(70, "text");
                builder.AddAttribute(71, "x", F(x2 - 2));
                builder.AddAttribute(72, "y", F(y1 - 4));
                builder.AddAttribute(73, "text-anchor", "end");
                builder.AddAttribute(74, "fill", line.Color);
                builder.AddAttribute(75, "class", "sf-chart__stripline-text");
                builder.AddContent(76, line.Text);
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        private void DrawSeries(RenderTreeBuilder builder, ChartSeries series, int seriesIndex, List<string> labels,
            Func<int, double, (double X, double Y)> at, double zero, double slot, bool horizontal)
        {
            var points = series.DataSource!.Select((item, index) => (item, index,
                slot: series.DataSource!.Count() == labels.Count ? index : labels.IndexOf(Read(item, series.XName)?.ToString() ?? ""),
                y: Number(Read(item, series.YName)))).ToList();

            builder.OpenElement(30, "g");
            builder.SetKey(series);
            builder.AddAttribute(31, "class", "sf-chart__series sf-chart__series--" + series.Type.ToString().ToLowerInvariant());
            builder.AddAttribute(32, "opacity", F(series.Opacity));

            // StackingColumn100 and StackingBar100 are drawn here as plain bars of their raw
            // values, unlike Syncfusion, which stacks each category's points to fill 100 percent.
            var isBar = series.Type is ChartSeriesType.Column or ChartSeriesType.Bar
                or ChartSeriesType.StackingColumn100 or ChartSeriesType.StackingBar100;
            if (!isBar && series.Type != ChartSeriesType.Scatter)
            {
                builder.OpenElement(33, "path");
                builder.AddAttribute(34, "d", Path(series.Type, points.Select(p => p.y is { } y && p.slot >= 0 ? at(p.slot, y) : ((double, double)?)null).ToList(), at, zero));
                var filled = series.Type is ChartSeriesType.Area or ChartSeriesType.SplineArea;
                builder.AddAttribute(35, "fill", filled ? series.Fill : "none");
                builder.AddAttribute(36, "stroke", filled ? series.Border?.Color ?? series.Fill : series.Fill);
                builder.AddAttribute(37, "stroke-width", F(filled ? series.Border?.Width ?? 0 : series.Width));
                builder.AddAttribute(38, "stroke-dasharray", series.DashArray);
                builder.CloseElement();
            }

            foreach (var (item, index, slotIndex, value) in points)
            {
                if (value is not { } y || slotIndex < 0)
                {
                    continue;
                }

                var fill = (string.IsNullOrEmpty(series.PointColorMapping) ? null : Read(item, series.PointColorMapping) as string) ?? series.Fill;
                var (x, py) = at(slotIndex, y);
                var (x0, y0) = at(slotIndex, zero);
                var tip = $"{Read(item, series.XName)}: {Read(item, series.TooltipMappingName) ?? y}";
                var click = EventCallback.Factory.Create(this, () => Events?.OnPointClick.InvokeAsync(new PointEventArgs { SeriesIndex = seriesIndex, PointIndex = index }) ?? Task.CompletedTask);

                builder.OpenElement(40, isBar ? "rect" : "circle");
                builder.SetKey(index);
                builder.AddAttribute(41, "class", "sf-chart__point");
                builder.AddAttribute(42, "data-point", index);
                if (isBar)
                {
                    var half = slot * series.ColumnWidth / 2;
                    builder.AddAttribute(43, "x", F(horizontal ? Math.Min(x, x0) : x - half));
                    builder.AddAttribute(44, "y", F(horizontal ? py - half : Math.Min(py, y0)));
                    builder.AddAttribute(45, "width", F(horizontal ? Math.Abs(x - x0) : half * 2));
                    builder.AddAttribute(46, "height", F(horizontal ? half * 2 : Math.Abs(py - y0)));
                    // Only TopLeft is read, and it rounds all four corners of the bar, unlike
                    // Syncfusion, which rounds each corner by its own value.
                    builder.AddAttribute(47, "rx", F(series.Corners?.TopLeft ?? 0));
                }
                else
                {
                    var marker = series.Type == ChartSeriesType.Scatter || series.Marker?.Visible == true;
                    builder.AddAttribute(43, "cx", F(x));
                    builder.AddAttribute(44, "cy", F(py));
                    // A point without a visible marker keeps a wide, transparent target to click.
                    builder.AddAttribute(45, "r", F(marker ? (series.Marker?.Width ?? 7) / 2 + 1 : 8));
                    builder.AddAttribute(46, "fill-opacity", marker ? "1" : "0");
                    fill = series.Marker?.Fill ?? fill;
                }

                builder.AddAttribute(48, "fill", fill);
                builder.AddAttribute(49, "onclick", click);
                builder.OpenElement(50, "title");
                builder.AddContent(51, tip);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        /// <summary>The outline of a line-like series; a missing value leaves a gap.</summary>
        private static string Path(ChartSeriesType type, List<(double X, double Y)?> points,
            Func<int, double, (double X, double Y)> at, double zero)
        {
            var d = new StringBuilder();
            var runs = new List<List<(double X, double Y)>> { new() };
            foreach (var point in points)
            {
                if (point is { } p) runs[^1].Add(p);
                else if (runs[^1].Count > 0) runs.Add([]);
            }

            var area = type is ChartSeriesType.Area or ChartSeriesType.SplineArea;
            var smooth = type is ChartSeriesType.Spline or ChartSeriesType.SplineArea;
            var baseline = at(0, zero);
            foreach (var run in runs.Where(r => r.Count > 0))
            {
                d.Append(area ? $"M{F(run[0].X)},{F(baseline.Y)} L{F(run[0].X)},{F(run[0].Y)}" : $"M{F(run[0].X)},{F(run[0].Y)}");
                for (var i = 1; i < run.Count; i++)
                {
                    var (a, b) = (run[i - 1], run[i]);
                    if (type == ChartSeriesType.StepLine)
                    {
                        d.Append($" H{F(b.X)} V{F(b.Y)}");
                    }
                    else if (smooth)
                    {
                        // A Catmull-Rom curve through the points, as cubic Bézier segments.
                        var p0 = run[Math.Max(i - 2, 0)];
                        var p3 = run[Math.Min(i + 1, run.Count - 1)];
                        d.Append($" C{F(a.X + (b.X - p0.X) / 6)},{F(a.Y + (b.Y - p0.Y) / 6)} {F(b.X - (p3.X - a.X) / 6)},{F(b.Y - (p3.Y - a.Y) / 6)} {F(b.X)},{F(b.Y)}");
                    }
                    else
                    {
                        d.Append($" L{F(b.X)},{F(b.Y)}");
                    }
                }

                if (area)
                {
                    d.Append($" L{F(run[^1].X)},{F(baseline.Y)} Z");
                }
            }

            return d.ToString();
        }
    }

    public class ChartEvents : ChartPart<SfChart>
    {
        [Parameter] public EventCallback<PointEventArgs> OnPointClick { get; set; }

        protected override void Attach()
        {
            if (Chart is { } chart) chart.Events = this;
        }
    }

    public class ChartArea : SfPart { }

    public class ChartAreaBorder : SfPart
    {
        [Parameter] public double Width { get; set; }
    }

    public class ChartPrimaryXAxis : ChartPart<SfChart>
    {
        /// <summary>
        /// ValueType is never read in this stub, so the X axis is always treated as categories
        /// placed by label, unlike Syncfusion, where a Double axis places points by their numeric
        /// value.
        /// </summary>
        [Parameter] public ValueType ValueType { get; set; }
        /// <summary>
        /// LabelIntersectAction and EdgeLabelPlacement are not read here, so overlapping labels are
        /// neither hidden nor shifted, unlike in Syncfusion.
        /// </summary>
        [Parameter] public LabelIntersectAction LabelIntersectAction { get; set; }
        [Parameter] public EdgeLabelPlacement EdgeLabelPlacement { get; set; }
        [Parameter] public double Interval { get; set; } = 1;

        protected override void Attach()
        {
            if (Chart is { } chart) chart.XAxis = this;
        }
    }

    public class ChartPrimaryYAxis : ChartPart<SfChart>
    {
        [Parameter] public string? LabelFormat { get; set; }
        [Parameter] public double? Minimum { get; set; }
        [Parameter] public double? Maximum { get; set; }
        /// <summary>
        /// RangePadding is never read in this stub; without a set Minimum or Maximum, the range is
        /// always widened by five percent of its span.
        /// </summary>
        [Parameter] public ChartRangePadding RangePadding { get; set; }

        protected override void Attach()
        {
            if (Chart is { } chart) chart.YAxis = this;
        }
    }

    public class ChartAxisMajorGridLines : SfPart
    {
        [Parameter] public double Width { get; set; }
        [Parameter] public string? Color { get; set; }
    }

    public class ChartAxisMajorTickLines : SfPart
    {
        [Parameter] public double Width { get; set; }
    }

    public class ChartAxisLabelStyle : SfPart
    {
        [Parameter] public string? Color { get; set; }
        [Parameter] public string? Size { get; set; }
        [Parameter] public string? FontFamily { get; set; }
    }

    public class ChartAxisLineStyle : SfPart
    {
        [Parameter] public string? Color { get; set; }
        [Parameter] public double Width { get; set; }
    }

    public class ChartStriplines : SfPart { }

    public class ChartStripline : ChartPart<SfChart>
    {
        [Parameter] public double Start { get; set; }
        /// <summary>
        /// Size is drawn here as the stroke width of a single line at Start. SizeType, ZIndex and
        /// the two alignments are never read. Syncfusion instead draws a band that is Size axis
        /// units wide from Start.
        /// </summary>
        [Parameter] public double Size { get; set; } = 1;
        [Parameter] public SizeType SizeType { get; set; }
        [Parameter] public string? Color { get; set; }
        [Parameter] public string? DashArray { get; set; }
        [Parameter] public ZIndex ZIndex { get; set; }
        [Parameter] public string? Text { get; set; }
        [Parameter] public Anchor HorizontalAlignment { get; set; }
        [Parameter] public Anchor VerticalAlignment { get; set; }

        protected override void Attach()
        {
            if (Chart is { } chart && !chart.Striplines.Contains(this)) chart.Striplines.Add(this);
        }

        public override void Dispose() => Chart?.Striplines.Remove(this);
    }

    public class ChartStriplineTextStyle : ChartAxisLabelStyle { }

    public class ChartSeriesCollection : SfPart { }

    public class ChartSeries : ChartPart<SfChart>
    {
        internal ChartMarker? Marker;
        internal ChartSeriesBorder? Border;
        internal ChartCornerRadius? Corners;

        [Parameter] public IEnumerable<object>? DataSource { get; set; }
        [Parameter] public string? XName { get; set; }
        [Parameter] public string? YName { get; set; }
        [Parameter] public string? Name { get; set; }
        [Parameter] public string? PointColorMapping { get; set; }
        [Parameter] public string? Fill { get; set; }
        [Parameter] public string? TooltipMappingName { get; set; }
        [Parameter] public ChartSeriesType Type { get; set; }
        [Parameter] public double Width { get; set; } = 1;
        [Parameter] public double Opacity { get; set; } = 1;
        [Parameter] public double ColumnWidth { get; set; } = 0.7;
        [Parameter] public string? DashArray { get; set; }
        [Parameter] public bool EnableTooltip { get; set; }

        protected override void Attach()
        {
            if (Chart is { } chart && !chart.Series.Contains(this)) chart.Series.Add(this);
        }

        public override void Dispose() => Chart?.Series.Remove(this);

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<CascadingValue<ChartSeries>>(0);
            builder.AddComponentParameter(1, "Value", this);
            builder.AddComponentParameter(2, "IsFixed", true);
            builder.AddComponentParameter(3, "ChildContent", ChildContent);
            builder.CloseComponent();
        }
    }

    /// <summary>A setting of the series it sits in.</summary>
    public abstract class SeriesPart : SfPart
    {
        [CascadingParameter] internal ChartSeries? Series { get; set; }
    }

    public class ChartSeriesBorder : SeriesPart
    {
        [Parameter] public double Width { get; set; }
        [Parameter] public string? Color { get; set; }

        protected override void Attach()
        {
            if (Series is { } series) series.Border = this;
        }
    }

    public class ChartCornerRadius : SeriesPart
    {
        [Parameter] public double TopLeft { get; set; }
        [Parameter] public double TopRight { get; set; }
        [Parameter] public double BottomLeft { get; set; }
        [Parameter] public double BottomRight { get; set; }

        protected override void Attach()
        {
            if (Series is { } series) series.Corners = this;
        }
    }

    public class ChartMarker : SeriesPart
    {
        [Parameter] public bool Visible { get; set; }
        [Parameter] public double Width { get; set; } = 7;
        [Parameter] public double Height { get; set; } = 7;
        [Parameter] public string? Fill { get; set; }

        protected override void Attach()
        {
            if (Series is { } series) series.Marker = this;
        }
    }

    public class ChartMarkerBorder : SfPart
    {
        [Parameter] public double Width { get; set; }
    }

    public class ChartEmptyPointSettings : SfPart
    {
        /// <summary>
        /// Mode is never read in this stub, so a missing value always leaves a gap, unlike
        /// Syncfusion, where Zero mode plots it at zero.
        /// </summary>
        [Parameter] public EmptyPointMode Mode { get; set; }
    }

    public class ChartTooltipSettings : SfPart
    {
        /// <summary>
        /// Enable and Format are never read here, and every point always gets a plain SVG title,
        /// unlike Syncfusion, which shows its own tooltip only when tooltips are enabled.
        /// </summary>
        [Parameter] public bool Enable { get; set; }
        [Parameter] public string? Format { get; set; }
    }

    public class ChartLegendSettings : SfPart
    {
        /// <summary>
        /// Visible is never read in this stub and no legend is drawn, unlike Syncfusion, which
        /// draws a legend when it is visible.
        /// </summary>
        [Parameter] public bool Visible { get; set; }
    }

    public class SfAccumulationChart : SfHost
    {
        internal AccumulationChartSeries? Series;
        internal AccumulationChartEvents? Events;
        internal AccumulationDataLabelSettings? Labels;

        [Parameter] public Theme Theme { get; set; }
        [Parameter] public string? Background { get; set; }
        [Parameter] public string? Height { get; set; }
        [Parameter] public string? Width { get; set; }
        [Parameter] public bool EnableAnimation { get; set; }

        protected override void Draw(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "svg");
            builder.AddAttribute(1, "class", "sf-chart sf-chart--pie");
            builder.AddAttribute(2, "viewBox", "0 0 300 300");
            builder.AddAttribute(3, "style", $"width:{Width ?? "100%"};height:{Height ?? "300px"};background:{Background}");
            builder.AddAttribute(4, "role", "img");

            if (Series?.DataSource is { } data)
            {
                var slices = data.Select(item => (item, value: Math.Max(0, Number(Read(item, Series.YName)) ?? 0))).ToList();
                var total = slices.Sum(s => s.value);
                var radius = 120 * Percent(Series.Radius, 0.8) / 0.8;
                var inner = radius * Percent(Series.InnerRadius, 0);
                var angle = -Math.PI / 2;
                for (var index = 0; index < slices.Count && total > 0; index++)
                {
                    var (item, value) = slices[index];
                    var sweep = value / total * 2 * Math.PI;
                    var i = index;
                    builder.OpenElement(10, "path");
                    builder.SetKey(index);
                    builder.AddAttribute(11, "class", "sf-chart__point");
                    builder.AddAttribute(12, "data-point", index);
                    builder.AddAttribute(13, "d", Slice(radius, inner, angle, sweep));
                    builder.AddAttribute(14, "fill", Read(item, Series.PointColorMapping) as string);
                    builder.AddAttribute(15, "stroke", Series.Border?.Color);
                    builder.AddAttribute(16, "stroke-width", F(Series.Border?.Width ?? 0));
                    builder.AddAttribute(17, "onclick", EventCallback.Factory.Create(this, () => Events?.OnPointClick?.Invoke(new AccumulationPointEventArgs { PointIndex = i })));
                    builder.OpenElement(18, "title");
                    builder.AddContent(19, $"{Read(item, Series.XName)}: {Read(item, Series.TooltipMappingName) ?? value}");
                    builder.CloseElement();
                    builder.CloseElement();

                    if (Labels is { Visible: true } && value > 0)
                    {
                        var middle = angle + sweep / 2;
                        var distance = Labels.Position == AccumulationLabelPosition.Outside ? radius + 14 : (radius + inner) / 2;
                        builder.OpenElement(20, "text");
                        builder.SetKey("label" + index);
                        builder.AddAttribute(21, "x", F(150 + distance * Math.Cos(middle)));
                        builder.AddAttribute(22, "y", F(154 + distance * Math.Sin(middle)));
                        builder.AddAttribute(23, "text-anchor", Math.Cos(middle) >= 0 ? "start" : "end");
                        builder.AddAttribute(24, "class", "sf-chart__label");
                        builder.AddContent(25, Read(item, Labels.Name)?.ToString());
                        builder.CloseElement();
                    }

                    angle += sweep;
                }
            }

            builder.CloseElement();
        }

        private static double Percent(string? value, double fallback) =>
            value is { Length: > 1 } && value.EndsWith('%') && double.TryParse(value[..^1], CultureInfo.InvariantCulture, out var p) ? p / 100 : fallback;

        /// <summary>A ring segment around the middle; a whole ring is drawn as two halves.</summary>
        private static string Slice(double outer, double inner, double start, double sweep)
        {
            if (sweep >= 2 * Math.PI - 1e-6)
            {
                return Slice(outer, inner, start, Math.PI) + " " + Slice(outer, inner, start + Math.PI, Math.PI);
            }

            (double, double) P(double r, double a) => (150 + r * Math.Cos(a), 150 + r * Math.Sin(a));
            var large = sweep > Math.PI ? 1 : 0;
            var (x1, y1) = P(outer, start);
            var (x2, y2) = P(outer, start + sweep);
            var (x3, y3) = P(inner, start + sweep);
            var (x4, y4) = P(inner, start);
            return $"M{F(x1)},{F(y1)} A{F(outer)},{F(outer)} 0 {large} 1 {F(x2)},{F(y2)} L{F(x3)},{F(y3)} A{F(inner)},{F(inner)} 0 {large} 0 {F(x4)},{F(y4)} Z";
        }
    }

    public class AccumulationChartEvents : ChartPart<SfAccumulationChart>
    {
        [Parameter] public Action<AccumulationPointEventArgs>? OnPointClick { get; set; }

        protected override void Attach()
        {
            if (Chart is { } chart) chart.Events = this;
        }
    }

    public class AccumulationChartSeriesCollection : SfPart { }

    public class AccumulationChartSeries : ChartPart<SfAccumulationChart>
    {
        internal AccumulationChartSeriesBorder? Border;

        [Parameter] public IEnumerable<object>? DataSource { get; set; }
        [Parameter] public string? XName { get; set; }
        [Parameter] public string? YName { get; set; }
        [Parameter] public string? PointColorMapping { get; set; }
        [Parameter] public string? TooltipMappingName { get; set; }
        [Parameter] public string? InnerRadius { get; set; }
        [Parameter] public string? Radius { get; set; }

        protected override void Attach()
        {
            if (Chart is { } chart) chart.Series = this;
        }
    }

    public class AccumulationChartSeriesBorder : ChartPart<SfAccumulationChart>
    {
        [Parameter] public double Width { get; set; }
        [Parameter] public string? Color { get; set; }

        protected override void Attach()
        {
            if (Chart?.Series is { } series) series.Border = this;
        }
    }

    public class AccumulationDataLabelSettings : ChartPart<SfAccumulationChart>
    {
        [Parameter] public bool Visible { get; set; }
        [Parameter] public string? Name { get; set; }
        [Parameter] public AccumulationLabelPosition Position { get; set; }

        protected override void Attach()
        {
            if (Chart is { } chart) chart.Labels = this;
        }
    }

    public class AccumulationChartDataLabelFont : ChartAxisLabelStyle { }

    /// <summary>
    /// No connector lines are drawn in this stub, so Color has no effect, even for labels placed
    /// outside the pie.
    /// </summary>
    public class AccumulationChartConnector : SfPart
    {
        [Parameter] public string? Color { get; set; }
    }

    public class AccumulationChartLegendSettings : ChartLegendSettings { }

    public class AccumulationChartTooltipSettings : ChartTooltipSettings { }
}
