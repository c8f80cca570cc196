using Fentevex.Core.Contracts;

namespace Fentevex.Shared.Services;

/// <summary>
///     Installs a release that has already been decided.  The decision – whether there is one,
///     whether it is safe, and what the user is shown – belongs to <see cref="UpdateMonitor"/>;
///     an updater only has to know HOW to apply the one it is shown.
/// </summary>
public interface IAppUpdater
{
    /// <summary>
    /// Drives the hint shown under the update prompt, one text per mode.
    /// </summary>
    UpdateMode Mode { get; }

    /// <summary>
    ///     The release this runtime would take, or null when it has nothing to offer.
    /// </summary>
    AppRelease? SelectRelease(VersionResponse versions);

    /// <summary>
    ///     Installs the release <see cref="SelectRelease"/> named.  Returns once the update has
    ///     been accepted; the page is replaced by the new version and the caller does not gain
    ///     control back unless nothing is possible.
    /// </summary>
    Task InstallAsync(AppRelease release);
}
