using Fentevex.Core.Contracts;
using Fentevex.Shared.Services;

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

    public UpdateMode Mode => UpdateMode.Installer;

    /// <summary>
    /// Only the Windows entry is considered; null means no release is offered.
    /// </summary>
    public AppRelease? SelectRelease(VersionResponse versions) =>
        versions.Windows;

    /// <summary>
    /// Downloads the release's package into the cache folder and hands it to the platform to open,
    /// which starts its installer. A release without a download has nothing to install.
    /// </summary>
    public async Task InstallAsync(AppRelease release)
    {
        if (release.DownloadUrl is null)
            return;

        var address = new Uri(AppConfig.ApiBaseUrl, release.DownloadUrl);
        var path = Path.Combine(FileSystem.CacheDirectory, Path.GetFileName(address.LocalPath));
        await using (var file = File.Create(path))
        await using (var download = await downloads.GetStreamAsync(address))
            await download.CopyToAsync(file);

        await Launcher.Default.OpenAsync(new OpenFileRequest(release.Version, new ReadOnlyFile(path)));
    }
}
