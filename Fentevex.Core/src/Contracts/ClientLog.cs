using System.Collections.Generic;
using NodaTime;

namespace Fentevex.Core.Contracts;

/// <summary>One <c>/log</c> upload: the reporting client's <see cref="Client"/> metadata and the
/// <see cref="Entries"/> it sends.</summary>
public sealed record ClientLogRequest(ClientInfo Client, IReadOnlyList<ClientLogEntry> Entries);

/// <summary>Client-side metadata about the reporting install: platform, versions, device, culture, the
/// <see cref="InstallationId"/> and the <see cref="SessionId"/> of one launch.</summary>
public sealed record ClientInfo(string Platform, string AppVersion, string OsVersion, string Device,
    string Culture, string InstallationId, string SessionId);

/// <summary>One log entry: a fact under a <see cref="Category"/>, with an optional exception and page and a
/// repeat <see cref="Count"/>.</summary>
public sealed record ClientLogEntry(Instant Timestamp, ClientLogLevel Level, string Category, string Message,
    string? ExceptionType = null, string? Exception = null, string? Page = null, int Count = 1);
