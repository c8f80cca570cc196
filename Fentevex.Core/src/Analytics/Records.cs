namespace Fentevex.Core.Analytics;

using Fentevex.Core.Metering;
using NodaTime;

/// <summary>
/// A category's records.
/// </summary>
public static class Records
{
    /// <summary>
    /// Computes the category's records from its visible entries.
    /// </summary>
    /// <param name="category">The category.</param>
    /// <param name="entries">The category's entries.</param>
    /// <param name="now">The local time of the request.</param>
    public static IReadOnlyList<RecordItem> For(
        CategoryDto category, IReadOnlyCollection<EntryDto> entries, LocalDateTime now)
    {
        FieldDto? field = category.PrimaryField;
        List<RecordItem> items = [];

        List<EntryDto> visible = entries.Where(e => !e.IsDeleted).ToList();
        if (visible.Count == 0)
        {
            return items;
        }

        // The series run from the date of the first entry.
        LocalDate from = visible.Min(e => e.Date);
        PeriodUnit unit = category.Goal?.Period ?? category.Period;

        // The end bound is the day after today, so today's entries are included; only active
        // periods compete for the period record.
        List<PeriodValue> periods = Series.Build(field, visible, unit, from, now.Date.PlusDays(1), now)
            .Where(p => p.IsActive)
            .ToList();

        // The goal direction says whether an exceeded period is a good one:
        // "at most" means periods below it are the records.
        bool atMost = category.Goal?.Direction == GoalDirection.AtMost;

        // A record needs at least two periods to compare; a single period would trivially be its
        // own best.
        if (periods.Count >= 2)
        {
            PeriodValue period = atMost
                ? periods.MinBy(p => p.Value)!
                : periods.MaxBy(p => p.Value)!;

            // The value is read with a null-forgiving access, so this relies on every active
            // period carrying a value.
            items.Add(new RecordItem(atMost ? "LowestPeriod" : "HighestPeriod", period.Value!.Value, period.Start, unit, field?.Id));
        }

        // The day records and the all-time total sum entries, so they only
        // read well on fields with an additive value.
        if (field is not null && field.EffectiveAggregation == Aggregation.Sum
            && field.Type != FieldType.MeterReading)
        {
            // Best day; with daily periods the highest period already is that day.
            List<PeriodValue> days = unit == PeriodUnit.Day ? [] : Series.Build(field, visible, PeriodUnit.Day, from, now.Date.PlusDays(1), now)
                .Where(p => p.Value > 0)
                .ToList();

            if (days.Count >= 2)
            {
                // Under an "at most" goal there is no best day, since a high day runs against the
                // goal.
                PeriodValue? day = atMost is false ? days.MaxBy(p => p.Value) : null;
                if (day is not null)
                {
                    items.Add(new RecordItem("BestDay", day.Value!.Value, day.Start, PeriodUnit.Day, field.Id));
                }
            }

            // Total so far.
            decimal total = visible.Sum(e => e.ValueOf(field.Id) ?? 0m);
            // The total is dated from the first entry and has no period unit, as it spans all
            // time.
            items.Add(new RecordItem("Total", total, from, null, field.Id));
        }

        // Total metered consumption: the increases between the readings.
        if (field is not null && field.Type == FieldType.MeterReading)
        {
            // Meter readings are cumulative, so summing them directly would overstate use; only
            // the amounts between successive readings are added.
            decimal consumed = Series.Intervals(Series.Readings(field, visible))
                .Sum(i => i.Amount);
            items.Add(new RecordItem("Total", consumed, from, null, field.Id));
        }

        // Longest streak.
        StreakInfo streak = Streaks.Compute(visible.Select(e => e.Date), Streaks.UnitFor(category), now.Date);
        // A streak of one period is not shown as a record.
        if (streak.Longest >= 2 && streak.LongestEnd is { } end)
        {
            items.Add(new RecordItem("LongestStreak", streak.Longest, end, streak.Unit, null));
        }

        // Entries logged.
        items.Add(new RecordItem("Entries", visible.Count, from, null, null));

        return items;
    }
}
