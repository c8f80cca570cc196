using Microsoft.AspNetCore.Components;
using Fentevex.Core.Analytics;

namespace Fentevex.Shared.Components;

/// <summary>
/// A tiny time-series for a table cell: tables print figures next to each
/// other, and a row of figures is hard to compare until something shows the
/// direction. 120×36 with no axis or tooltip — the number next to it is the
/// value, the shape is the trend.
/// </summary>
public partial class MiniBars
{
    /// <summary>
    /// Shapes are drawn in viewBox units; the svg stretches them with preserveAspectRatio none, so
    /// these set proportions only, not pixels.
    /// </summary>
    const double Width = 120, Height = 36;

    [Parameter, EditorRequired]
    public IReadOnlyList<PeriodValue> Values { get; set; } = Array.Empty<PeriodValue>();

    [Parameter]
    public decimal? Target { get; set; }

    [Parameter]
    public string Color { get; set; } = "#1D9274";

    /// <summary>
    /// Each value gets an equal slot. Max(1, …) keeps an empty list from dividing by zero, e.g. 12
    /// values give slots of 10 units.
    /// </summary>
    double Slot => Width / Math.Max(1, Values.Count);

    /// <summary>
    /// Relative to the higher of the peak and the target, so the line reads
    /// the same whether the unit is kilograms or percent.
    /// </summary>
    decimal Max => Math.Max(Values.Max(v => v.Value ?? 0), Target ?? 0) * 1.05m;

    /// <summary>
    /// Invariant culture so a comma-decimal locale never writes "1,5" into an SVG attribute.
    /// </summary>
    static string F(double value) => value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
}
