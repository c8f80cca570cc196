/*
 * Builds test categories and entries with fresh ids and one fixed creation instant, so a test only
 * sets what it asserts on. Category wraps a single field, Entry fills that field, and Daily
 * repeats Entry once per day.
 */
using Fentevex.Core.Metering;
using NodaTime;

namespace Fentevex.Tests.Core;

/// <summary>Builds the categories and entries the tests read.</summary>
internal static class Make
{
    public static readonly Instant Created = Instant.FromUtc(2026, 1, 1, 0, 0);

    public static FieldDto Field(FieldType type = FieldType.Number, Aggregation aggregation = Aggregation.Sum, string name = "Value") =>
        new(Guid.NewGuid(), name, type, "", 0, aggregation);

    public static CategoryDto Category(FieldDto? field = null, GoalDirection? direction = null, decimal target = 0,
        PeriodUnit period = PeriodUnit.Week, ReminderDto? reminder = null, string name = "Walks")
    {
        field ??= Field();
        // A goal is made only when a direction is given, and it always points at the category's
        // single field.
        var goal = direction is { } d ? new GoalDto(field.Id, d, target, period) : null;
        return new CategoryDto(Guid.NewGuid(), name, null, "gauge", "green", [field], goal, ChartKind.Column, period,
            reminder, false, 0, false, Created, Created);
    }

    public static EntryDto Entry(CategoryDto category, LocalDateTime at, decimal value) =>
        new(Guid.NewGuid(), category.Id, at, "", [new EntryValueDto(category.Fields[0].Id, value)], Created);

    /// <summary>
    /// Makes one entry per day from the given date, each at the same hour; with zero days the list
    /// is empty.
    /// </summary>
    public static List<EntryDto> Daily(CategoryDto category, LocalDate from, int days, decimal value, int hour = 12) =>
        Enumerable.Range(0, days).Select(i => Entry(category, from.PlusDays(i).At(new LocalTime(hour, 0)), value)).ToList();
}
