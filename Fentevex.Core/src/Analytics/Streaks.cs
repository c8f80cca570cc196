namespace Fentevex.Core.Analytics;

using Fentevex.Core.Metering;
using NodaTime;

/// <summary>
/// Finds <see cref="StreakInfo">streaks</see> in a category's logged periods.
/// </summary>
public static class Streaks
{
    /// <summary>
    /// Gets the unit of period a category's streak is counted in: reminders are daily, weekly
    /// or monthly, so theirs follow their reminder cadence; a goal counts its own period and
    /// any other category its period of entries.
    /// </summary>
    /// <param name="category">The category.</param>
    public static PeriodUnit UnitFor(CategoryDto category) =>
        category.Reminder?.Frequency switch
        {
            ReminderFrequency.Daily => PeriodUnit.Day,
            ReminderFrequency.Weekly => PeriodUnit.Week,
            ReminderFrequency.Monthly => PeriodUnit.Month,
            _ => category.Goal?.Period ?? category.Period,
        };

    /// <summary>
    /// Computes the streaks of the given entry dates, counted in whole periods
    /// of the category's period and ignoring those that have not happened yet.
    /// </summary>
    /// <param name="entryDates">The dates of the category's entries.</param>
    /// <param name="unit">The length of period to count in.</param>
    /// <param name="today">The date of today, in the response's time zone.</param>
    public static StreakInfo Compute(IEnumerable<LocalDate> entryDates, PeriodUnit unit, LocalDate today)
    {
        // Entries are reduced to the start of their period so several entries in one period count
        // once; period starts after today are dropped so future-dated entries never extend a
        // streak.
        HashSet<LocalDate> periods = entryDates
            .Select(d => PeriodMath.Start(d, unit))
            .Where(d => d <= today)
            .ToHashSet();

        if (periods.Count == 0)
        {
            // With nothing logged up to today both streaks are zero and there is no end date.
            return new StreakInfo(unit, 0, 0, null);
        }

        // The longest run of consecutive periods, and where it ended.
        int longest = 0;
        LocalDate? longestEnd = null;

        int run = 0;
        LocalDate? prev = null;
        // Ascending order is required: a period joins the run only when it is exactly the next
        // period after the one before it, so any gap restarts the run at one.
        foreach (LocalDate start in periods.Order())
        {
            run = prev.HasValue && PeriodMath.Next(prev.Value, unit) == start ? run + 1 : 1;
            // The strict comparison keeps the earliest of several equally long runs as the
            // recorded end.
            if (run > longest)
            {
                longest = run;
                longestEnd = start;
            }

            prev = start;
        }

        // The current one: counted back from this period, or from the last one
        // when this period has no entries yet.
        LocalDate cursor = PeriodMath.Start(today, unit);
        // An empty current period does not break the streak yet, since it can still be logged;
        // counting starts from the previous period instead.
        if (!periods.Contains(cursor))
        {
            cursor = PeriodMath.Previous(cursor, unit);
        }

        int current = 0;
        // For example, with daily periods logged on the 3rd, 4th and 5th and today the 6th, this
        // counts back from the 5th and gives three.
        while (periods.Contains(cursor))
        {
            current++;
            cursor = PeriodMath.Previous(cursor, unit);
        }

        return new StreakInfo(unit, current, longest, longestEnd);
    }
}
