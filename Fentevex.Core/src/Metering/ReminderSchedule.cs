using Fentevex.Core.Analytics;
using NodaTime;

namespace Fentevex.Core.Metering;

/// <summary>
/// Computes when reminders are due and whether the current period has been satisfied.
/// </summary>
public static class ReminderSchedule
{
    /// <summary>
    /// The first moment after <paramref name="after"/> when the reminder is due.
    /// Search stops after about a year so the caller cannot hang.
    /// </summary>
    public static LocalDateTime Next(ReminderDto reminder, LocalDateTime after)
    {
        var date = after.Date;
        // Checking 400 days covers a full year, so a monthly reminder on day 28 is always found;
        // the exception is reached only when no day matches, e.g. an unknown frequency.
        for (var day = 0; day < 400; day++, date = date.PlusDays(1))
        {
            var candidate = date + reminder.Time;
            // The comparison is strict, so a reminder due exactly at "after" yields the next
            // occurrence, not the same one.
            if (candidate > after && Matches(reminder, date)) return candidate;
        }

        throw new InvalidOperationException("No reminder date found within a year.");
    }

    /// <summary>The most recent moment at or before <paramref name="now"/> that was due, if any.</summary>
    public static LocalDateTime? Previous(ReminderDto reminder, LocalDateTime now)
    {
        var date = now.Date;
        for (var day = 0; day < 400; day++, date = date.PlusDays(-1))
        {
            var candidate = date + reminder.Time;
            // Unlike Next, this includes "now" itself, so a reminder due this very minute counts
            // as already due.
            if (candidate <= now && Matches(reminder, date)) return candidate;
        }

        return null;
    }

    /// <summary>The period whose measurement this reminder asks for: e.g. this week for a weekly reminder.</summary>
    public static (LocalDate Start, LocalDate End) DuePeriod(ReminderDto reminder, LocalDate date)
    {
        var unit = reminder.Frequency switch
        {
            ReminderFrequency.Daily => PeriodUnit.Day,
            ReminderFrequency.Weekly => PeriodUnit.Week,
            _ => PeriodUnit.Month,
        };

        // The end is exclusive: for a monthly reminder on 15 March the period runs from 1 March up
        // to but not including 1 April.
        var start = PeriodMath.Start(date, unit);
        return (start, PeriodMath.Next(start, unit));
    }

    /// <summary>
    /// Whether a non-deleted entry exists in the reminder's due period.
    /// An entry dated today does not satisfy last month's reminder.
    /// </summary>
    public static bool IsSatisfied(ReminderDto reminder, IEnumerable<EntryDto> entries, LocalDateTime at)
    {
        // The period is taken from the due moment's date, not from today, so a late check still
        // judges the period the reminder belonged to.
        var (start, end) = DuePeriod(reminder, at.Date);
        return entries.Any(e => !e.IsDeleted && e.Date >= start && e.Date < end);
    }

    public static bool IsDue(CategoryDto category, IEnumerable<EntryDto> entries, LocalDateTime now)
    {
        var reminder = category.Reminder;
        if (reminder is null || category.IsArchived) return false;

        // Nothing is due when no occurrence is found within the past 400 days.
        return Previous(reminder, now) is { } due && !IsSatisfied(reminder, entries, due);
    }

    private static bool Matches(ReminderDto reminder, LocalDate date) => reminder.Frequency switch
    {
        ReminderFrequency.Daily => true,
        ReminderFrequency.Weekly => date.DayOfWeek == (reminder.DayOfWeek ?? IsoDayOfWeek.Monday),
        ReminderFrequency.Monthly => date.Day == Math.Clamp(reminder.DayOfMonth ?? 1, 1, 28),
        _ => false,
    };
}
