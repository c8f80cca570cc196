using Fentevex.Core.Metering;

namespace Fentevex.Core.Contracts;

/// <summary>
/// Обратная связь.
/// </summary>
public sealed record FeedbackRequest(
    FeedbackKind Kind,
    string Message,
    string? AppVersion,
    string? Platform,
    bool MayContact);

/// <summary>
/// Актуальный релиз по платформам; все поля необязательны.
/// </summary>
public sealed record VersionResponse(
    AppRelease? Web,
    AppRelease? Android,
    AppRelease? Windows);

/// <summary>
/// DownloadUrl and Size default to null, so a release can be described by its version and build
/// number alone.
/// </summary>
public sealed record AppRelease(string Version, int Build, string? DownloadUrl = null, long? Size = null);
