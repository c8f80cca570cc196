using Fentevex.Core.Metering;
using NodaTime;

namespace Fentevex.Core.Analytics;

/// <summary>Operations on the cadences that goals and reports alike measure in.</summary>
public static class PeriodMath
{
    /// <summary>The start of the period containing the date.</summary>
    public static LocalDate Start(LocalDate date, PeriodUnit unit) => unit switch
    {
        PeriodUnit.Day => date,
        PeriodUnit.Week => date.PlusDays(-((int)date.DayOfWeek - 1)),
        PeriodUnit.Month => new LocalDate(date.Year, date.Month, 1),
        PeriodUnit.Quarter => new LocalDate(date.Year, (date.Month - 1) / 3 * 3 + 1, 1),
        PeriodUnit.Year => new LocalDate(date.Year, 1, 1),
        _ => throw new ArgumentOutOfRangeException(nameof(unit))
    };

    /// <summary>
    /// Starts are always the first of a month for the month, quarter and year units, so adding
    /// months never clamps the day and stays aligned.
    /// </summary>
    public static LocalDate Next(LocalDate start, PeriodUnit unit) => unit switch
    {
        PeriodUnit.Day => start.PlusDays(1),
        PeriodUnit.Week => start.PlusWeeks(1),
        PeriodUnit.Month => start.PlusMonths(1),
        PeriodUnit.Quarter => start.PlusMonths(3),
        PeriodUnit.Year => start.PlusYears(1),
        _ => throw new ArgumentOutOfRangeException(nameof(unit))
    };

    /// <summary>
    /// Stepping back from an aligned start stays aligned: a quarter starting in January steps back
    /// to the October start of the previous year.
    /// </summary>
    public static LocalDate Previous(LocalDate start, PeriodUnit unit) => unit switch
    {
        PeriodUnit.Day => start.PlusDays(-1),
        PeriodUnit.Week => start.PlusWeeks(-1),
        PeriodUnit.Month => start.PlusMonths(-1),
        PeriodUnit.Quarter => start.PlusMonths(-3),
        PeriodUnit.Year => start.PlusYears(-1),
        _ => throw new ArgumentOutOfRangeException(nameof(unit))
    };

    /// <summary>
    /// Actual day count of the period, varying with month length and leap years. For example, a
    /// first quarter in a non-leap year has 90 days.
    /// </summary>
    public static int Days(LocalDate start, PeriodUnit unit) => Period.Between(start, Next(start, unit), PeriodUnits.Days).Days;

    /// <summary>The starts of the periods from <paramref name="from"/> up to <paramref name="toExclusive"/>.</summary>
    public static IEnumerable<LocalDate> Enumerate(LocalDate from, LocalDate toExclusive, PeriodUnit unit)
    {
        // From is first aligned down to its period's start, so the first start yielded can precede
        // it. Nothing is yielded when that aligned start is not before toExclusive.
        for (var start = Start(from, unit); start < toExclusive; start = Next(start, unit))
        {
            yield return start;
        }
    }

    /// <summary>The next finer cadence, or none for the finest.</summary>
    public static PeriodUnit? Finer(PeriodUnit unit) => unit switch
    {
        PeriodUnit.Year or PeriodUnit.Quarter => PeriodUnit.Month,
        PeriodUnit.Month or PeriodUnit.Week => PeriodUnit.Day,
        _ => null
    };

    /// <summary>The periods a series shows at a cadence without being asked.</summary>
    public static int DefaultCount(PeriodUnit unit) => unit switch
    {
        PeriodUnit.Day => 30,
        PeriodUnit.Week => 12,
        PeriodUnit.Month => 12,
        PeriodUnit.Quarter => 8,
        PeriodUnit.Year => 5,
        _ => 12
    };

    /// <summary>An instant on a clock with no discontinuities, taking the local value as UTC.</summary>
    public static Instant Linear(LocalDateTime value) => value.InUtc().ToInstant();

    /// <summary>An instant on a clock with no discontinuities, taking the date's midnight as UTC.</summary>
    public static Instant Linear(LocalDate value) => value.AtMidnight().InUtc().ToInstant();

    /// <summary>The fractional number of days from the first moment to the second, measured along a clock with no discontinuities.</summary>
    public static double DaysBetween(LocalDateTime from, LocalDateTime to) => (Linear(to) - Linear(from)).TotalDays;
}
