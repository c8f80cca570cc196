using NodaTime;
using NodaTime.Serialization.SystemTextJson;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Fentevex.Core.Metering;

/// <summary>A numeric metric inside a category.</summary>
public sealed record FieldDto(
    Guid Id,
    string Name,
    FieldType Type,
    string Unit,
    int Decimals,
    Aggregation Aggregation)
{
    // YesNo/MeterReading are inherently summable → aggregation ignored
    public Aggregation EffectiveAggregation => Type switch
    {
        FieldType.YesNo or FieldType.MeterReading => Aggregation.Sum,
        _ => Aggregation,
    };

    // per-type decimal defaults
    public int EffectiveDecimals => Type switch
    {
        FieldType.Money => 2,
        FieldType.YesNo => 0,
        _ => Math.Clamp(Decimals, 0, 4),
    };
}

/// <summary>
/// FieldId should name one of the owning category's fields; if none matches, PrimaryField falls
/// back to the first field, so a stale id fails silently rather than throwing.
/// </summary>
public sealed record GoalDto(Guid FieldId, GoalDirection Direction, decimal Target, PeriodUnit Period);

/// <summary>
/// DayOfWeek and DayOfMonth default to null, and this record never checks them against Frequency,
/// so any pairing is stored as given.
/// </summary>
public sealed record ReminderDto(
    ReminderFrequency Frequency,
    LocalTime Time,
    IsoDayOfWeek? DayOfWeek = null,
    int? DayOfMonth = null);

// ═══════════════════════════════════════════════════════════════════════════
// CategoryDto — sync composition of a Category with its Fields, an optional
// Goal, and an optional Reminder.
// ═══════════════════════════════════════════════════════════════════════════
public sealed record CategoryDto(
    Guid Id,
    string Name,
    string? Description,
    string? Icon,
    string? Color,
    IReadOnlyList<FieldDto> Fields,
    GoalDto? Goal,
    ChartKind Chart,
    PeriodUnit Period,
    ReminderDto? Reminder,
    bool WarnOnGoalRisk,
    int SortOrder,
    bool IsArchived,
    Instant CreatedAt,
    Instant ModifiedAt,
    long Version = 0,
    bool IsDeleted = false)
{
    /// Field the goal and last-value headline are computed over. Falls back to
    /// the first field for un-goaled categories so the row always has a value.
    public FieldDto? PrimaryField =>
        Goal is { } goal
            ? Fields.FirstOrDefault(f => f.Id == goal.FieldId) ?? Fields.FirstOrDefault()
            : Fields.FirstOrDefault();

    // A category with no fields holds notes only.
    public bool IsNoteOnly => Fields.Count == 0;

    /// <summary>
    /// Returns null when no field has this id, and the first match when ids repeat; callers must
    /// handle the null.
    /// </summary>
    public FieldDto? Field(Guid id) => Fields.FirstOrDefault(f => f.Id == id);
}
