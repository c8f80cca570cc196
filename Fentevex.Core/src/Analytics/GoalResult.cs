namespace Fentevex.Core.Analytics;

/// <summary>One period's outcome against its goal.</summary>
public sealed record GoalResult(PeriodValue Period, bool? Met);
