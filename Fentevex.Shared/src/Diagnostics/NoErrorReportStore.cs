using Fentevex.Core.Contracts;

namespace Fentevex.Shared.Diagnostics;

/// <summary>No-op error queue for surfaces with no durable outbox.</summary>
public sealed class NoErrorReportStore : IErrorReportStore
{
    /// <inheritdoc />
    public void Save(IReadOnlyList<ClientLogEntry> entries)
    {
    }

    /// <inheritdoc />
    public IReadOnlyList<ClientLogEntry> TakeAll() => [];
}
