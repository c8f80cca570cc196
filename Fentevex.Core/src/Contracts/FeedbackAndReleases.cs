using Fentevex.Core.Metering;

namespace Fentevex.Core.Contracts;

/// <summary>
/// Feedback.
/// </summary>
public sealed record FeedbackRequest(
    FeedbackKind Kind,
    string Message,
    string? AppVersion,
    string? Platform,
    bool MayContact);

/// <summary>
/// The current release per platform; every field is optional.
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
