using Fentevex.Core.Metering;
using NodaTime;

namespace Fentevex.Core.Analytics;

/// <summary>
/// A goal's outcome for one period, with its measured and projected values.
/// </summary>
public sealed record GoalStatus(
    GoalDto Goal,
    FieldDto Field,
    LocalDate PeriodStart,
    LocalDate PeriodEnd,
    decimal? Actual,
    decimal? Projected,
    double Elapsed,
    GoalState State)
{
    /// <summary>Actual / Target. Null when there is no actual or the target is not positive.</summary>
    public double? Progress => Actual is { } actual && Goal.Target > 0 ? (double)(actual / Goal.Target) : null;

    /// <summary>AtRisk or Missed should show the completion warning.</summary>
    public bool NeedsWarning => State is GoalState.AtRisk or GoalState.Missed;
}
