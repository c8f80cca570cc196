namespace Fentevex.Shared.Services;

/// <summary>What the sync service is doing right now, for the UI to reflect.</summary>
public enum SyncState
{
    /// <summary>Nothing in flight; data is as current as the last attempt.</summary>
    Idle,

    /// <summary>A push→apply cycle is running.</summary>
    Syncing,

    /// <summary>The last attempt could not reach the server; work is queued locally.</summary>
    Offline,

    /// <summary>The last attempt was rejected by the server or its data could not be read.</summary>
    Error,
}
