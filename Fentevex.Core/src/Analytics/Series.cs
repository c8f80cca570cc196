namespace Fentevex.Core.Analytics;

using Fentevex.Core.Metering;
using NodaTime;

/// One measured instant: reading fields are totals and may arrive out of order or more than once.
public readonly record struct Reading(LocalDateTime At, decimal Value);

/// Consumption attributable to the span between two readings; `Amount` is the newer total minus the older.
public readonly record struct ConsumptionInterval(LocalDateTime From, LocalDateTime To, decimal Amount)
{
    /// Length of the span in days.
    public double Days => PeriodMath.DaysBetween(From, To);

    /// The rate over the span; zero for a span with no length, so the rate never divides by zero.
    public decimal PerDay => Days > 0 ? Amount / (decimal)Days : decimal.Zero;
}

/// The history laid onto periods, and meter-shaped field queries: the consumption legs a trend, an estimate and a forecast all read.
public static class Series
{
    /// Values accumulated into periods with the field's aggregation, sum when it has none. Without a field each entry
    /// counts as one, so the same path counts entries.
    public static IReadOnlyList<PeriodValue> Build(FieldDto? field, IEnumerable<EntryDto> entries, PeriodUnit unit, LocalDate from, LocalDate toExclusive, LocalDateTime now)
    {
        // Period starts run from the one containing from up to toExclusive; with none there is
        // nothing to lay values onto, so the result is empty rather than an error.
        var starts = PeriodMath.Enumerate(from, toExclusive, unit).ToList();

        if (starts.Count == 0)
        {
            return [];
        }

        // Meter readings are running totals, so summing them per period would count the same
        // consumption again; they go through the interval path instead.
        if (field?.Type == FieldType.MeterReading)
        {
            return BuildMeter(Readings(field, entries), starts, unit, now);
        }

        var buckets = new Dictionary<LocalDate, List<(LocalDateTime, decimal)>>();

        foreach (var e in entries)
        {
            if (e.IsDeleted)
            {
                continue;
            }

            decimal number;

            if (field is null)
            {
                number = decimal.One;
            }
            else
            {
                var value = e.ValueOf(field.Id);

                // An entry without this field says nothing about it and is skipped, so it neither
                // adds zero nor counts toward the period.
                if (value is null)
                {
                    continue;
                }

                number = value.Value;
            }

            // Entries are keyed by the start of the period holding their date, which is the same
            // key the period list uses, so lookups line up.
            var key = PeriodMath.Start(e.Date, unit);

            if (!buckets.TryGetValue(key, out var list))
            {
                buckets[key] = list = [];
            }

            list.Add((e.Timestamp, number));
        }

        var aggregation = field?.EffectiveAggregation ?? Aggregation.Sum;
        // The earliest period with any value marks when tracking began; periods before it stay
        // unknown rather than reading as zero.
        LocalDate? tracking = buckets.Count > 0 ? buckets.Keys.Min() : null;

        return starts.Select(start =>
        {
            var end = PeriodMath.Next(start, unit);
            var coverage = TimeCoverage(start, end, now);

            if (!buckets.TryGetValue(start, out var values) || values.Count == 0)
            {
                // An empty period of a summed field is zero once tracking has begun and the period has started;
                // before that, or for any other aggregation, it is unknown.
                decimal? value = aggregation == Aggregation.Sum && coverage > 0 && tracking is { } t && start >= t ? decimal.Zero : null;
                return new PeriodValue(start, end, value, 0, coverage);
            }

            return new PeriodValue(start, end, Aggregate(aggregation, values), values.Count, coverage);
        }).ToList();
    }

    /// The aggregation over whatever landed in a period; `Last` is the latest timestamp's value, by time not arrival, so a backfilled edit cannot move it.
    public static decimal Aggregate(Aggregation aggregation, IReadOnlyList<(LocalDateTime At, decimal Value)> values) => aggregation switch
    {
        Aggregation.Sum => values.Sum(v => v.Value),
        Aggregation.Average => values.Average(v => v.Value),
        Aggregation.Last => values.MaxBy(v => v.At).Value,
        Aggregation.Min => values.Min(v => v.Value),
        Aggregation.Max => values.Max(v => v.Value),
        _ => throw new ArgumentOutOfRangeException(nameof(aggregation))
    };

    // ==== Meter-reading fields ====

    /// One reading per distinct time the field was reported, the last report winning.
    public static IReadOnlyList<Reading> Readings(FieldDto field, IEnumerable<EntryDto> entries) =>
        entries
            .Where(e => !e.IsDeleted)
            .Select(e => (e.Timestamp, Value: e.ValueOf(field.Id)))
            .Where(r => r.Value is not null)
            .GroupBy(r => r.Timestamp)
            .Select(g =>
            {
                // Last in arrival order settles duplicates at the same timestamp, so a re-reported
                // value replaces the earlier one.
                var (at, value) = g.Last();

                return new Reading(at, value!.Value);
            })
            .OrderBy(r => r.At)
            .ToList();

    /// The span between each reading and the next: what is used, attributed to when it was used. A fall is not a negative day,
    /// it is a switch over, so only the spans where the total did not go down are consumption — decreases are reported apart
    /// rather than charged. A span the clock says had no time in it carries no consumption.
    public static IReadOnlyList<ConsumptionInterval> Intervals(IReadOnlyList<Reading> readings)
    {
        var intervals = new List<ConsumptionInterval>(Math.Max(0, readings.Count - 1));

        for (var i = 1; i < readings.Count; i++)
        {
            var delta = readings[i].Value - readings[i - 1].Value;

            // A reading at the same time as the one before it gives a zero-length span, which
            // would make the proration below divide by zero.
            if (delta >= 0 && readings[i].At > readings[i - 1].At)
            {
                intervals.Add(new ConsumptionInterval(readings[i - 1].At, readings[i].At, delta));
            }
        }

        return intervals;
    }

    /// Readings that fell below the one before them: a meter replaced mid-period, or a reading logged against the wrong entry.
    public static IReadOnlyList<Reading> Decreases(IReadOnlyList<Reading> readings) =>
        readings.Where((r, i) => i > 0 && r.Value < readings[i - 1].Value).ToList();

    /// Consumption over a window, amount and the days they cover: the part of each interval inside it, prorated by the share
    /// of the interval's time that falls in the window.
    public static (decimal Amount, double Days) ConsumptionBetween(IReadOnlyList<ConsumptionInterval> intervals, LocalDateTime from, LocalDateTime to)
    {
        var amount = 0m;
        var days = 0d;
        var start = PeriodMath.Linear(from);
        var end = PeriodMath.Linear(to);

        foreach (var interval in intervals)
        {
            var iStart = PeriodMath.Linear(interval.From);
            var iEnd = PeriodMath.Linear(interval.To);

            if (iEnd <= start || iStart >= end)
            {
                continue;
            }

            // Only the overlapping time counts. For example, an interval of 10 days with 50 units
            // that overlaps the window by 4 days adds 20 units and 4 days.
            var overlap = Instant.Min(iEnd, end) - Instant.Max(iStart, start);
            var span = iEnd - iStart;

            // Ticks keep the share exact in decimal; span is never zero because Intervals keeps
            // only spans with positive length.
            amount += interval.Amount * (decimal)overlap.BclCompatibleTicks / (decimal)span.BclCompatibleTicks;
            days += overlap.TotalDays;
        }

        return (amount, days);
    }

    /// The meter worked out for a point in time: interpolated between the readings around it, extrapolated past the newest one
    /// at the recent rate. Null without readings; a single reading is the value everywhere.
    public static decimal? ValueAt(IReadOnlyList<Reading> readings, LocalDateTime at)
    {
        if (readings.Count == 0)
        {
            return null;
        }

        if (readings.Count == 1)
        {
            return readings[0].Value;
        }

        for (var i = 1; i < readings.Count; i++)
        {
            // The first reading at or after the time brackets it. A time before the first reading
            // takes the first span's line extended backwards.
            if (at <= readings[i].At)
            {
                var before = readings[i - 1];
                var after = readings[i];
                var span = (PeriodMath.Linear(after.At) - PeriodMath.Linear(before.At)).BclCompatibleTicks;
                // Readings are distinct by time, so span is positive here; the guard only keeps a
                // zero length from reaching the division.
                var elapsed = span > 0 ? (PeriodMath.Linear(at) - PeriodMath.Linear(before.At)).BclCompatibleTicks : 0;

                // Halfway through a span from 100 to 140, this gives 120.
                return span > 0 ? before.Value + (after.Value - before.Value) * elapsed / span : before.Value;
            }
        }

        var last = readings[^1];
        // With under a day of recent consumption there is no rate, so the estimate holds at the
        // newest reading.
        var rate = RecentDailyRate(Intervals(readings), last.At) ?? 0;

        return last.Value + rate * (decimal)PeriodMath.DaysBetween(last.At, at);
    }

    /// The recent daily consumption rate over the days that actually carry readings; a stretch nothing was logged in does not
    /// stretch the rate. Null with under a day of consumption, so a short history does not divide itself by nearly nothing.
    public static decimal? RecentDailyRate(IReadOnlyList<ConsumptionInterval> intervals, LocalDateTime until, int days = 90)
    {
        var (amount, covered) = ConsumptionBetween(intervals, until.PlusDays(-days), until);

        // Covered counts only the days inside intervals, so 30 units over 10 logged days gives 3
        // per day, even when the window is 90 days long.
        return covered >= 1 ? amount / (decimal)covered : null;
    }

    private static List<PeriodValue> BuildMeter(IReadOnlyList<Reading> readings, List<LocalDate> starts, PeriodUnit unit, LocalDateTime now)
    {
        var intervals = Intervals(readings);
        var values = new List<PeriodValue>(starts.Count);

        foreach (var start in starts)
        {
            var end = PeriodMath.Next(start, unit);
            var (amount, covered) = ConsumptionBetween(intervals, start.AtMidnight(), end.AtMidnight());
            // Count is readings dated inside the period, which is not the same as the intervals
            // that feed the amount.
            var count = readings.Count(r => r.At.Date >= start && r.At.Date < end);
            var expected = Period.Between(start, end, PeriodUnits.Days).Days;
            // Coverage is the part of the period that consumption intervals span. It measures the history, not the clock, so
            // the present period is judged by how much of it has been logged rather than by how much of it has elapsed.
            var coverage = Math.Min(1, covered / expected);

            // A period that no interval touches is unknown rather than zero, because nothing shows
            // whether any consumption happened.
            values.Add(new PeriodValue(start, end, covered > 0 ? amount : null, count, coverage));
        }

        return values;
    }

    private static double TimeCoverage(LocalDate start, LocalDate end, LocalDateTime now)
    {
        var a = PeriodMath.Linear(start);
        var b = PeriodMath.Linear(end);
        var n = PeriodMath.Linear(now);

        if (n >= b)
        {
            return 1;     // in the past: complete.
        }

        // Partial coverage is the elapsed share of the period; for example, 6 days into a 30-day
        // period gives 0.2.
        return n <= a ? 0 : (n - a).TotalDays / (b - a).TotalDays;
    }
}
