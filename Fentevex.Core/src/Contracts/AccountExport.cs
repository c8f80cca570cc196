using Fentevex.Core.Metering;
using NodaTime;

namespace Fentevex.Core.Contracts;

/// <summary>
/// The account's data export — domain DTOs, not internal models.
/// </summary>
public sealed record AccountExport(
    ProfileResponse Profile,
    IReadOnlyList<CategoryDto> Categories,
    IReadOnlyList<EntryDto> Entries,
    IReadOnlyList<DeviceResponse> Devices,
    Instant ExportedAt);
