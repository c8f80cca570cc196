using NodaTime;

namespace Fentevex.Core.Metering;

/// <summary>
/// One value of an entry. Values form a sparse set: a field missing from an entry was not
/// meant to be measured, which is allowed. Absent and <c>0</c> are kept deliberately distinct,
/// because "I did not measure" and "I measured zero" are not the same statement.
/// </summary>
public sealed record EntryValueDto(Guid FieldId, decimal Value);

/// <summary>
/// A single measurement.
/// </summary>
public sealed record EntryDto(
    Guid Id,
    Guid CategoryId,
    LocalDateTime Timestamp,
    string Comment,
    IReadOnlyList<EntryValueDto> Values,
    Instant ModifiedAt,
    long Version = 0,
    bool IsDeleted = false)
{
    /// <summary>
    /// The value recorded for the given field, or <c>null</c> when this entry carries no
    /// value for it. <c>null</c> is not the same as <c>0</c>: see <see cref="EntryValueDto"/>.
    /// </summary>
    public decimal? ValueOf(Guid fieldId)
    {
        // A linear scan that returns the first match, so if a field appears twice, the earlier
        // value wins.
        foreach (var value in Values)
            if (value.FieldId == fieldId) return value.Value;

        // No match means the field was not measured, which callers must keep apart from a recorded
        // zero.
        return null;
    }

    /// <summary>The date part of the timestamp, which is what aggregation and comparison work on.</summary>
    public LocalDate Date => Timestamp.Date;
}
