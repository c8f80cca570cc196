namespace Fentevex.Shared.Services;

public enum SyncState
{
    /// <summary>
    /// Nothing in flight and the last sync did not fail.
    /// </summary>
    Idle,

    Syncing,

    /// <summary>Data is being shown from the local copy.</summary>
    Offline,

    /// <summary>
    /// The last sync failed.
    /// </summary>
    Error,
}
