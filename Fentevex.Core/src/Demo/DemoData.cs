using Fentevex.Core.Contracts;
using Fentevex.Core.Metering;
using NodaTime;

namespace Fentevex.Core.Demo;

/// <summary>The pure catalog behind the demo login: five categories with months of history — a meter reading, a weight, a rowing log with distance, duration and level, a yes/no flag and daily steps. No I/O, no clock — fixed values and a fixed-seed local random, so the same dates give the same values on every machine.</summary>
public static class DemoData
{
    /// <summary>english: the category, field and comment texts in English instead of German.</summary>
    public static Set Create(LocalDate today, Instant now, bool english = false)
    {
        var categories = new List<CategoryDto>();
        var entries = new List<EntryDto>();
        // The fixed seed makes the values repeat only while the draw order stays the same; adding,
        // removing or reordering any rnd call shifts every value drawn after it.
        var rnd = new Random(7);

        CategoryDto Category(
            string name,
            string icon,
            string color,
            IReadOnlyList<FieldDto> fields,
            GoalDirection? direction,
            decimal target,
            PeriodUnit period,
            ChartKind chart,
            ReminderDto? reminder)
        {
            // Sort order is the list count before the add, so the categories get 0 to 4 in the
            // order they are created; a goal exists only when a direction is given and targets the
            // first field.
            var category = new CategoryDto(
                Guid.NewGuid(), name, null, icon, color, fields,
                direction is null ? null : new GoalDto(fields[0].Id, direction.Value, target, period),
                chart, period, reminder, direction is not null,
                categories.Count, false, now, now, 0, false);
            categories.Add(category);
            return category;
        }

        // Values pair with fields by position; null values are skipped, and Zip ignores extra
        // values or extra fields.
        void Entry(CategoryDto category, LocalDateTime at, string? comment, decimal?[] values) =>
            entries.Add(new EntryDto(
                Guid.NewGuid(), category.Id, at, comment,
                category.Fields.Zip(values).Where(p => p.Second is not null).Select(p => new EntryValueDto(p.First.Id, p.Second!.Value)).ToList(),
                now, 0, false));

        // Electricity — meter reading, monthly total.
        var electricity = Category(Pick(german: "Strom", englishText: "Electricity"), "bolt", "gold",
            [new FieldDto(Guid.NewGuid(), Pick(german: "Zählerstand", englishText: "Meter reading"), FieldType.MeterReading, "kWh", 1, Aggregation.Sum)],
            GoalDirection.AtMost, 300m, PeriodUnit.Month, ChartKind.Column, new ReminderDto(ReminderFrequency.Monthly, new LocalTime(19, 0), null, 1));

        // Meter readings on the first of each of the last twelve months and this one, rising by a seasonal usage.
        var monthlyUsage = new decimal[] { 330, 318, 296, 262, 244, 238, 241, 255, 271, 308, 342, 355 };
        // The first of the month twelve months back; together with the current month's first that
        // gives 13 readings.
        var startMonth = new LocalDate(today.Year, today.Month, 1).PlusMonths(-12);
        var reading = 18_250m;
        for (var month = 0; month <= 12; month++)
        {
            Entry(electricity, startMonth.PlusMonths(month).At(new LocalTime(8, 15)), null, [reading]);

            if (month < 12)
            {
                // Usage is looked up by calendar month (January is index 0) and added after the
                // reading is written, so the reading on the current month's first already includes
                // the previous month's usage.
                reading += monthlyUsage[startMonth.PlusMonths(month).Month - 1] + rnd.Next(0, 11);
            }
        }

        // The number of days since the first of the month; on the first itself it is 0 and no
        // mid-month reading is added.
        var daysBack = Period.Between(new LocalDate(today.Year, today.Month, 1), today, PeriodUnits.Days).Days;
        if (daysBack >= 1)
        {
            // An estimate of 11.5 kWh per day since the first; for example 9 days adds 103.5 to
            // the last reading.
            Entry(electricity, today.At(new LocalTime(7, 40)), Pick(german: "Wäschetrockner lief zweimal", englishText: "Tumble dryer ran twice"), [reading + daysBack * 11.5m]);
        }

        // Weight — averaged, a slow downward drift.
        var weight = Category(Pick(german: "Gewicht", englishText: "Weight"), "scale", "teal",
            [new FieldDto(Guid.NewGuid(), Pick(german: "Gewicht", englishText: "Weight"), FieldType.Number, "kg", 1, Aggregation.Average)],
            GoalDirection.AtMost, 80m, PeriodUnit.Week, ChartKind.Line, new ReminderDto(ReminderFrequency.Daily, new LocalTime(7, 30)));

        var kilograms = 86.4;
        // Steps of 1 or 2 days; today itself never gets a weight entry.
        for (var date = today.PlusDays(-125); date < today; date = date.PlusDays(1 + rnd.Next(0, 2)))
        {
            // A drift of about −0.045 kg per step plus noise of ±0.25 kg.
            kilograms += -0.045 + (rnd.NextDouble() - 0.5) * 0.5;
            Entry(weight, date.At(new LocalTime(7, 10 + rnd.Next(0, 20))), null, [decimal.Round((decimal)kilograms, 1)]);
        }

        // Rowing — distance, duration and an averaged level.
        var rowing = Category(Pick(german: "Rudern", englishText: "Rowing"), "waves", "navy",
            [
                new FieldDto(Guid.NewGuid(), Pick(german: "Distanz", englishText: "Distance"), FieldType.Number, "km", 2, Aggregation.Sum),
                new FieldDto(Guid.NewGuid(), Pick(german: "Dauer", englishText: "Duration"), FieldType.Duration, null, 0, Aggregation.Sum),
                new FieldDto(Guid.NewGuid(), Pick(german: "Schwierigkeitsgrad", englishText: "Level"), FieldType.Number, null, 0, Aggregation.Average),
            ],
            GoalDirection.AtLeast, 50m, PeriodUnit.Month, ChartKind.Column, null);

        for (var date = today.PlusDays(-185); date <= today.PlusDays(-1); date = date.PlusDays(2 + rnd.Next(0, 3)))
        {
            // Between 4.0 and 8.0 km in steps of 0.1.
            var km = 4m + rnd.Next(0, 41) / 10m;
            // The duration is about 5.2 per km plus 0 to 4, rounded to a whole number; the level
            // is 4 to 7.
            Entry(rowing, date.At(new LocalTime(18, 30)), null, [km, decimal.Round(km * 5.2m + rnd.Next(0, 5)), 4 + rnd.Next(0, 4)]);
        }

        // A yes/no flag field, counted per week.
        var meat = Category(Pick(german: "Fleisch gegessen", englishText: "Ate meat"), "beef", "red",
            [new FieldDto(Guid.NewGuid(), Pick(german: "Fleisch gegessen", englishText: "Ate meat"), FieldType.YesNo, null, 0, Aggregation.Sum)],
            GoalDirection.AtMost, 2m, PeriodUnit.Week, ChartKind.Bar, new ReminderDto(ReminderFrequency.Daily, new LocalTime(20, 30)));

        for (var date = today.PlusDays(-56); date < today; date = date.PlusDays(1))
        {
            // A yes on roughly 27% of the days, stored as 1 or 0 so the weekly sum counts the yes
            // days.
            Entry(meat, date.At(new LocalTime(20, 0)), null, [rnd.NextDouble() < 0.27 ? 1 : 0]);
        }

        // Weekly step goal.
        var steps = Category(Pick(german: "Schritte", englishText: "Steps"), "footprints", "green",
            [new FieldDto(Guid.NewGuid(), Pick(german: "Schritte", englishText: "Steps"), FieldType.Number, null, 0, Aggregation.Sum)],
            GoalDirection.AtLeast, 70000m, PeriodUnit.Week, ChartKind.Column, new ReminderDto(ReminderFrequency.Daily, new LocalTime(21, 0)));

        for (var date = today.PlusDays(-80); date < today; date = date.PlusDays(1))
        {
            // 6,500 to 13,000 steps a day; the weekly goal of 70,000 is 10,000 per day.
            Entry(steps, date.At(new LocalTime(21, 5)), null, [6500 + rnd.Next(0, 6501)]);
        }

        // The demo texts in the requested language.
        string Pick(string german, string englishText) => english ? englishText : german;

        return new Set(categories, entries);
    }

    /// <summary>What the demo login stores and serves: the seeded categories and entries.</summary>
    public sealed record Set(IReadOnlyList<CategoryDto> Categories, IReadOnlyList<EntryDto> Entries);
}
