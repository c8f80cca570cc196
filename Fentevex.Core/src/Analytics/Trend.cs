/*
 * Maps NodaTime dates and times to x values measured in days since a fixed epoch, and fits a
 * linear trend through the resulting points using LinearTrend.Fit. The period overload keeps only
 * complete periods that have a value.
 */
using NodaTime;

namespace Fentevex.Core.Analytics;

public static class Trend
{
    public static readonly LocalDate Epoch = new(2000, 1, 1);

    public static double X(LocalDate date) => X(date.AtMidnight());

    /// <summary>Fractional days since <see cref="Epoch"/>.</summary>
    public static double X(LocalDateTime value) => PeriodMath.DaysBetween(Epoch.AtMidnight(), value);

    public static LinearTrend? Fit(IEnumerable<(LocalDateTime X, decimal Value)> values) =>
        LinearTrend.Fit(values.Select(v => (X(v.X), (double)v.Value)).ToList());

    /// <summary>
    /// Each period is plotted at its midpoint. For example, a period from day 10 to day 17 after
    /// Epoch sits at x = 13.5.
    /// </summary>
    public static LinearTrend? Fit(IEnumerable<PeriodValue> periods) =>
        LinearTrend.Fit(
            periods.Where(p => p.Value is not null && p.IsComplete)
                   .Select(p => ((X(p.Start) + X(p.End)) / 2.0, (double)p.Value!.Value))
                   .ToList());
}
