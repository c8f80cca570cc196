/*
 * Records carrying categories and entries in both directions of a sync exchange.
 */
using Fentevex.Core.Metering;

namespace Fentevex.Core.Contracts;

public sealed record SyncRequest(
    long Since,
    IReadOnlyList<CategoryDto> Categories,
    IReadOnlyList<EntryDto> Entries);

/// <summary>
/// Returns data with a long cursor, a more-data flag and a list of rejected Guid ids.
/// </summary>
public sealed record SyncResponse(
    long Cursor,
    bool HasMore,
    IReadOnlyList<CategoryDto> Categories,
    IReadOnlyList<EntryDto> Entries,
    IReadOnlyList<Guid> Rejected);
