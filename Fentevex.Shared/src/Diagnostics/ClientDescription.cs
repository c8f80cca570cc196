namespace Fentevex.Shared.Diagnostics;

/// <summary>
/// Host context appended to a client's activity report. <see cref="Platform"/> is
/// required; the OS version and device are optional.
/// </summary>
public sealed record ClientDescription(
    string Platform,
    string? OsVersion = null,
    string? Device = null);
