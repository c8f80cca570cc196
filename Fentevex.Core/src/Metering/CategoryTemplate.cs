/*
 * Defines a fixed set of preset categories, each with a key, icon, color, value fields, an
 * optional goal, a period, a chart kind and an optional reminder. Each TemplateField names one
 * value by key and gives its type, optional unit, decimal places and how values combine over a
 * period. The All list is built once and exposed read-only.
 */
using NodaTime;

namespace Fentevex.Core.Metering;

/// <summary>
/// Unit defaults to null, Decimals to 0 and Aggregation to Sum, so a field that does not say
/// otherwise is summed.
/// </summary>
public sealed record TemplateField(
    string NameKey,
    FieldType Type,
    string? Unit = null,
    int Decimals = 0,
    Aggregation Aggregation = Aggregation.Sum);

/// <summary>
/// A template without a goal leaves both GoalDirection and GoalTarget null; Period falls back to
/// Month and Chart to Column.
/// </summary>
public sealed record CategoryTemplate(
    string Key,
    string Icon,
    string Color,
    IReadOnlyList<TemplateField> Fields,
    GoalDirection? GoalDirection = null,
    decimal? GoalTarget = null,
    PeriodUnit Period = PeriodUnit.Month,
    ChartKind Chart = ChartKind.Column,
    ReminderDto? Reminder = null)
{
    /// <summary>
    /// Ten presets with distinct keys, and every icon and color they use appears in IconCatalog and
    /// ColorCatalog. "weight" and "sleep" pass PeriodUnit.Week and ChartKind.Line without names
    /// after named arguments, which C# accepts because those values sit in the Period and Chart
    /// positions. "rowing" and "expenses" keep the Month period, and "diary" has no fields and no
    /// goal.
    /// </summary>
    public static IReadOnlyList<CategoryTemplate> All { get; } =
    [
        new(
            Key: "electricity", Icon: "bolt", Color: "gold",
            Fields: [new TemplateField("reading", FieldType.MeterReading, "kWh", Decimals: 1)],
            GoalDirection: Metering.GoalDirection.AtMost, GoalTarget: 300,
            Chart: ChartKind.Column,
            Reminder: new ReminderDto(ReminderFrequency.Monthly, new LocalTime(19, 0), null, 1)),
        new(
            Key: "gas", Icon: "flame", Color: "orange",
            Fields: [new TemplateField("reading", FieldType.MeterReading, "m³", Decimals: 3)],
            Chart: ChartKind.Column,
            Reminder: new ReminderDto(ReminderFrequency.Monthly, new LocalTime(19, 0), null, 1)),
        new(
            Key: "water", Icon: "droplet", Color: "blue",
            Fields: [new TemplateField("reading", FieldType.MeterReading, "m³", Decimals: 3)],
            Chart: ChartKind.Column,
            Reminder: new ReminderDto(ReminderFrequency.Monthly, new LocalTime(19, 0), null, 1)),
        new(
            Key: "weight", Icon: "scale", Color: "teal",
            Fields: [new TemplateField("weight", FieldType.Number, "kg", Decimals: 1, Aggregation: Aggregation.Average)],
            GoalDirection: Metering.GoalDirection.AtMost, GoalTarget: 80,
            PeriodUnit.Week, ChartKind.Line,
            new ReminderDto(ReminderFrequency.Daily, new LocalTime(7, 30), DayOfWeek: null, null)),
        new(
            Key: "rowing", Icon: "waves", Color: "navy",
            Fields:
            [
                new TemplateField("distance", FieldType.Number, "km", Decimals: 2),
                new TemplateField("duration", FieldType.Duration),
                new TemplateField("level", FieldType.Number, Aggregation: Aggregation.Average),
            ],
            GoalDirection: Metering.GoalDirection.AtLeast, GoalTarget: 50),
        new(
            Key: "meat", Icon: "beef", Color: "red",
            Fields: [new TemplateField("eaten", FieldType.YesNo)],
            GoalDirection: Metering.GoalDirection.AtMost, GoalTarget: 2,
            Period: PeriodUnit.Week, Chart: ChartKind.Bar,
            Reminder: new ReminderDto(ReminderFrequency.Daily, new LocalTime(20, 30), null, null)),
        new(
            Key: "expenses", Icon: "wallet", Color: "slate",
            Fields: [new TemplateField("amount", FieldType.Money, "€", Decimals: 2)],
            GoalDirection: Metering.GoalDirection.AtMost, GoalTarget: 400,
            Chart: ChartKind.Column),
        new(
            Key: "steps", Icon: "footprints", Color: "green",
            Fields: [new TemplateField("steps", FieldType.Number)],
            GoalDirection: Metering.GoalDirection.AtLeast, GoalTarget: 70_000,
            Period: PeriodUnit.Week,
            Reminder: new ReminderDto(ReminderFrequency.Daily, new LocalTime(21, 0), null, null)),
        new(
            Key: "sleep", Icon: "moon", Color: "navy",
            Fields: [new TemplateField("duration", FieldType.Duration, Aggregation: Aggregation.Average)],
            GoalDirection: Metering.GoalDirection.AtLeast, GoalTarget: 420,
            PeriodUnit.Week, ChartKind.Line),
        new(
            Key: "diary", Icon: "book-open", Color: "teal",
            Fields: []),
    ];
}
