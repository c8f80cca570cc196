/*
 * Packages a category with its entries and the progress figures derived from them: a series of
 * recent period values, goal status, due flag, last entry and streak. Create computes all of these
 * once against a given time, and the Current, Previous and Change properties then read the newest
 * two periods of that series.
 */
using Fentevex.Core.Analytics;
using Fentevex.Core.Metering;
using NodaTime;

namespace Fentevex.Shared.Services;

/// <summary>A category plus the derived progress the main screens need.</summary>
public sealed record CategorySummary(CategoryDto Category, FieldDto Field, IReadOnlyList<EntryDto> Entries,
                                     PeriodUnit Unit, IReadOnlyList<PeriodValue> Recent,
                                     GoalStatus? Goal, bool IsDue, EntryDto? LastEntry, StreakInfo? Streak)
{
    /// <summary>Current period value, or null when there are no recent periods.</summary>
    public PeriodValue? Current => Recent.Count > 0 ? Recent[^1] : null;

    public PeriodValue? Previous => Recent.Count > 1 ? Recent[^2] : null;

    /// <summary>Fractional change of Current versus Previous, or null when there is not enough history.</summary>
    public decimal? Change =>
        Current?.Value is { } c && Previous?.Value is { } p && p != 0 ? (c - p) / Math.Abs(p) : null;

    public static CategorySummary Create(CategoryDto category, IReadOnlyList<EntryDto> entries,
                                         LocalDateTime now, int periods = 8)
    {
        FieldDto field = category.PrimaryField;
        // When the category has a goal, the goal's period takes precedence over the category's own
        // period for the series.
        PeriodUnit unit = category.Goal?.Period ?? category.Period;

        LocalDate currentPeriodStart = PeriodMath.Start(now.Date, unit);
        LocalDate nextPeriodStart = PeriodMath.Next(currentPeriodStart, unit);
        // Steps back from the next period's start the given number of times, so with periods = 8
        // the window begins seven periods before the current one and ends at nextPeriodStart.
        LocalDate from = nextPeriodStart;
        for (int i = 0; i < periods; i++) from = PeriodMath.Previous(from, unit);

        return new CategorySummary(
            Category: category,
            Field: field,
            Entries: entries,
            Unit: unit,
            Recent: Series.Build(field, entries, unit, from, nextPeriodStart, now),
            Goal: GoalEvaluator.Evaluate(category, entries, now),
            IsDue: ReminderSchedule.IsDue(category, entries, now),
            LastEntry: entries.Count > 0 ? entries[^1] : null,
            Streak: Streaks.Compute(entries.Select(e => e.Date), Streaks.UnitFor(category), now.Date));
    }
}
