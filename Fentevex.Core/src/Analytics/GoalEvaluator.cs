using Fentevex.Core.Metering;
using NodaTime;

namespace Fentevex.Core.Analytics;

/// <summary>
/// Derives a goal's state for the current period from the period's actual value and a forecast of its course;
/// the evaluation moment is an explicit input.
/// </summary>
public static class GoalEvaluator
{
    private const int HistoryDays = 90;
    private const int TrendDays = 30;

    /// <summary>
    /// The current period's rate is blended with the average of the preceding ninety days, the current rate weighted by
    /// the elapsed fraction of the period. Returns null where the category has no goal or the goal's field is missing.
    /// </summary>
    public static GoalStatus? Evaluate(CategoryDto category, IReadOnlyCollection<EntryDto> entries, LocalDateTime now)
    {
        if (category.Goal is not { } goal || category.Field(goal.FieldId) is not { } field)
        {
            return null;
        }

        var start = PeriodMath.Start(now.Date, goal.Period);
        var end = PeriodMath.Next(start, goal.Period);
        // Whole days in the period: a 31-day month gives 31 and a week gives 7, so the fraction
        // below never divides by zero.
        var periodDays = Period.Between(start, end, PeriodUnits.Days).Days;
        // Fractional days since the period's midnight start, capped at the period's length. For
        // example, noon on the eleventh day of a 30-day month gives 10.5 and a fraction of 0.35.
        var elapsed = Math.Clamp(PeriodMath.DaysBetween(start.AtMidnight(), now), 0d, periodDays);
        var fraction = elapsed / periodDays;

        // Meter readings are cumulative, so consumption comes from the intervals between readings
        // rather than from summing entry values.
        if (field.Type == FieldType.MeterReading)
        {
            return EvaluateMeter(goal, field, entries, start, end, periodDays, fraction);
        }

        // Summed fields accumulate toward the target over the period; any other aggregation is a
        // level judged on its own value.
        return field.EffectiveAggregation == Aggregation.Sum
            ? EvaluateSum(goal, field, entries, start, end, periodDays, elapsed, now)
            : EvaluateLevel(goal, field, entries, start, end, fraction, now);
    }

    /// <summary>The most recent completed periods with their status, the newest first.</summary>
    public static IReadOnlyList<GoalResult> History(CategoryDto category, IEnumerable<EntryDto> entries, LocalDateTime now, int count)
    {
        // A non-positive count yields an empty list rather than walking periods backward.
        if (category.Goal is not { } goal || category.Field(goal.FieldId) is not { } field || count <= 0)
        {
            return Array.Empty<GoalResult>();
        }

        var current = PeriodMath.Start(now.Date, goal.Period);
        var from = current;
        // After the loop, from lies count periods before the current period's start.
        for (var i = 0; i < count; i++)
        {
            from = PeriodMath.Previous(from, goal.Period);
        }

        // Reversed so the newest period comes first, which Streak depends on. An incomplete period
        // gets a null verdict rather than a judgement on partial data.
        return Series.Build(field, entries, goal.Period, from, current, now)
            .Reverse()
            .Select(p => new GoalResult(p, p.IsComplete ? IsMet(goal, p.Value) : null))
            .ToList();
    }

    /// <summary>The satisfied periods directly preceding the current one.</summary>
    public static int Streak(IReadOnlyList<GoalResult> history)
    {
        var streak = 0;
        foreach (var result in history)
        {
            // A null verdict ends the streak just as a miss does, so an incomplete or empty period
            // breaks the run.
            if (result.Met != true)
            {
                break;
            }

            streak++;
        }

        return streak;
    }

    /// <summary>The verdict alone, for a complete period's value.</summary>
    public static bool? IsMet(GoalDto goal, decimal? value) => value.HasValue
        ? goal.Direction == GoalDirection.AtMost ? value <= goal.Target : value >= goal.Target
        : null;

    private static GoalStatus EvaluateMeter(GoalDto goal, FieldDto field, IReadOnlyCollection<EntryDto> entries, LocalDate start, LocalDate end, double periodDays, double elapsed)
    {
        var intervals = Series.Intervals(Series.Readings(field, entries));
        var (actual, covered) = Series.ConsumptionBetween(intervals, start.AtMidnight(), end.AtMidnight());
        var history = Series.RecentDailyRate(intervals, start.AtMidnight(), days: HistoryDays);

        // The period's own rate is used only once at least one day is covered. Its weight is the
        // covered share: 10 of 30 days covered gives one third current and two thirds history.
        decimal? rate = covered >= 1
            ? Blend(actual / (decimal)covered, history, covered / periodDays)
            : history;
        // With nothing covered there is no actual value, only a projection from history.
        decimal? actualProjection = covered > 0 ? actual : null;
        // Only the uncovered remainder is extrapolated, at the blended rate, on top of what was
        // actually consumed.
        var projected = rate is { } r ? actual + r * (decimal)(periodDays - covered) : actualProjection;

        return new GoalStatus(goal, field, start, end, actualProjection, projected, elapsed, SumState(goal, actualProjection, projected));
    }

    private static GoalStatus EvaluateSum(GoalDto goal, FieldDto field, IReadOnlyCollection<EntryDto> entries, LocalDate start, LocalDate end, double periodDays, double elapsedDays, LocalDateTime now)
    {
        var series = Values(field, entries).ToList();
        if (series.Count == 0)
        {
            return new GoalStatus(goal, field, start, end, null, null, elapsedDays / periodDays, GoalState.NoData);
        }

        var actual = series.Where(v => v.at.Date >= start && v.at.Date < end && v.at <= now).Sum(v => v.value);

        // the baseline comes from before the period only, so the current period does not project itself forward
        var earliest = series.Min(v => v.at.Date);
        // The baseline reaches back at most ninety days and never before the first entry.
        var historyStart = LocalDate.Max(earliest, start.PlusDays(-HistoryDays));
        var historyDays = Period.Between(historyStart, start, PeriodUnits.Days).Days;
        // Under seven days of history is too short for a daily average, so no baseline is used.
        var daily = historyDays < 7
            ? (decimal?)null
            : series.Where(v => v.at.Date >= historyStart && v.at.Date < start).Sum(v => v.value) / historyDays;

        // a sum collected early in a period would project from its first readings into the whole of it
        decimal? current = elapsedDays >= 0.25 ? actual / (decimal)elapsedDays : null;
        // Without a current rate the blend falls back to the history alone; without either it
        // stays null.
        var rate = Blend(current, daily, elapsedDays / periodDays);
        var projected = rate is { } r ? actual + r * (decimal)(periodDays - elapsedDays) : actual;

        return new GoalStatus(goal, field, start, end, actual, projected, elapsedDays / periodDays, SumState(goal, actual, projected));
    }

    private static GoalStatus EvaluateLevel(GoalDto goal, FieldDto field, IReadOnlyCollection<EntryDto> entries, LocalDate start, LocalDate end, double elapsed, LocalDateTime now)
    {
        var series = Values(field, entries).Where(v => v.at <= now).ToList();
        var inPeriod = series.Where(v => v.at.Date >= start && v.at.Date < end).ToList();
        var actual = inPeriod.Count == 0 ? (decimal?)null : Series.Aggregate(field.EffectiveAggregation, inPeriod);

        // a line through essentially one day answers nothing; reaching past the clock would let a tomorrow entry drag the verdict
        var recent = series.Where(v => v.at >= now.PlusDays(-TrendDays)).ToList();
        // At least three points spanning two days are needed before a line is fitted.
        LinearTrend? trend = recent.Count < 3 || PeriodMath.DaysBetween(recent.Min(v => v.at), recent.Max(v => v.at)) < 2
            ? null
            : Trend.Fit(recent);

        // by the end of the period rather than at now, so an expected settling is anticipated instead of raising a false alarm
        var projected = actual;
        if (trend is not null)
        {
            // The horizon is the period's exclusive end, expressed on the trend's own axis.
            var horizon = Trend.X(end.AtMidnight());
            if (field.EffectiveAggregation == Aggregation.Average)
            {
                // an average blends the level so far with the line's value midway through the rest of the period
                var midway = (decimal)trend.At((Trend.X(now) + horizon) / 2);
                projected = actual is { } a ? a * (decimal)elapsed + midway * (decimal)(1 - elapsed) : midway;
            }
            else
            {
                projected = (decimal)trend.At(horizon);
            }
        }

        // A goal already met but forecast to slip counts as at risk, not achieved. A goal not met
        // now but forecast to be met is on track.
        var state = (IsMet(goal, actual), IsMet(goal, projected)) switch
        {
            (null, null) => GoalState.NoData,
            (true, false) => GoalState.AtRisk,
            (true, _) => GoalState.Achieved,
            (_, true) => GoalState.OnTrack,
            _ => GoalState.AtRisk
        };
        return new GoalStatus(goal, field, start, end, actual, projected, elapsed, state);
    }

    private static GoalState SumState(GoalDto goal, decimal? actual, decimal? projected)
    {
        if (actual is null && projected is null)
        {
            return GoalState.NoData;
        }

        // An at-most goal is missed for good once the actual exceeds the target, while an at-least
        // goal is achieved for good once it is reached. A null actual compares false, so the
        // verdict then rests on the projection.
        return goal.Direction == GoalDirection.AtMost
            ? actual > goal.Target ? GoalState.Missed : projected > goal.Target ? GoalState.AtRisk : GoalState.OnTrack
            : actual >= goal.Target ? GoalState.Achieved : projected < goal.Target ? GoalState.AtRisk : GoalState.OnTrack;
    }

    /// <summary>The current rate blended with the history, the current carrying its elapsed fraction of the period.</summary>
    private static decimal? Blend(decimal? current, decimal? history, double weight)
    {
        // Keeps the weights of both terms between zero and one, so the blend stays between the two
        // rates.
        weight = Math.Clamp(weight, 0d, 1d);
        return current is not null
            ? history is { } h ? current.Value * (decimal)weight + h * (decimal)(1 - weight) : current
            : history;
    }

    /// <summary>
    /// Entries holding no value for this field are skipped and do not count as zero.
    /// </summary>
    private static IEnumerable<(LocalDateTime at, decimal value)> Values(FieldDto field, IEnumerable<EntryDto> entries) =>
        entries.Where(e => e.ValueOf(field.Id) is not null).Select(e => (e.Timestamp, e.ValueOf(field.Id)!.Value));
}
