using Fentevex.Core.Contracts;

namespace Fentevex.Shared.Diagnostics;

/// <summary>
///     Keeps failures the page captured locally until they reach the server.
/// </summary>
public interface IErrorReportStore
{
    /// <summary>
    /// Adds to what is already held; entries stay until TakeAll removes them.
    /// </summary>
    void Save(IReadOnlyList<ClientLogEntry> entries);

    /// <summary>Takes everything stored and clears it.</summary>
    IReadOnlyList<ClientLogEntry> TakeAll();
}
