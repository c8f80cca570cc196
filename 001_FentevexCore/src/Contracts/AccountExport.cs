using Fentevex.Core.Metering;
using NodaTime;

namespace Fentevex.Core.Contracts;

/// <summary>
/// Выгрузка данных аккаунта — доменные DTO, не внутренние модели.
/// </summary>
public sealed record AccountExport(
    ProfileResponse Profile,
    IReadOnlyList<CategoryDto> Categories,
    IReadOnlyList<EntryDto> Entries,
    IReadOnlyList<DeviceResponse> Devices,
    Instant ExportedAt);
