namespace Fentevex.Shared.Services;

/// <summary>
///     How this runtime takes an update.  There is exactly one updater per runtime.
/// </summary>
public enum UpdateMode
{
    /// <summary>
    ///     Nothing to install separately; the new code takes effect by reloading this page.
    /// </summary>
    Reload,

    /// <summary>An installed package on the device is replaced by the new release.</summary>
    Installer,

    /// <summary>
    ///     Blazor Server: this UI is served from the API, so the only thing to update is the API
    ///     and then reload.
    /// </summary>
    Browser,
}
