using Fentevex.Core.Contracts;
using Fentevex.Shared.Services;
using GitHubUpdateMode = Fentevex.Shared.Services.UpdateMode;

namespace Fentevex.Services;

/// <summary>
/// Assisted app updater that picks the Windows release from the version catalogue.
/// </summary>
public sealed class MauiAppUpdater : IAppUpdater
{
    /// <summary>
    /// Long timeout because release downloads can be large; the default of 100 seconds would cut
    /// them off.
    /// </summary>
    private readonly HttpClient downloads = new() { Timeout = TimeSpan.FromMinutes(15) };

    public GitHubUpdateMode Mode => GitHubUpdateMode.Assisted;

    /// <summary>
    /// Only the Windows entry is considered; null means no release is offered.
    /// </summary>
    public AppRelease? SelectRelease(VersionResponse versions) =>
        versions.Windows;
}
