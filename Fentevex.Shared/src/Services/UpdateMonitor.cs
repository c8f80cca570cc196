using System.Text.Json;
using Fentevex.Core.Contracts;
using Fentevex.Core.Versioning;

namespace Fentevex.Shared.Services;

/// <summary>
/// Background release monitor. Checks the anonymous version endpoint after
/// launch and on a slow cadence for the service's whole lifetime, so the
/// prompt can appear from any route without a manual refresh.
/// </summary>
public sealed class UpdateMonitor : IDisposable
{
    /// <summary>How often a running instance re-checks the latest release.</summary>
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(30);

    private ReleaseClient releases;
    private IAppUpdater updater;
    private readonly CancellationTokenSource stopping = new();
    /// <summary>
    /// Holds the version dismissed last; only a strictly newer release prompts again.
    /// </summary>
    private AppVersion? dismissed;
    private bool suppressed;
    private bool started;

    /// <summary>Creates the monitor.</summary>
    public UpdateMonitor(ReleaseClient releases, IAppUpdater updater)
    {
        this.releases = releases;
        this.updater = updater;
    }

    /// <summary>The running client's own version (the compiled app assembly).</summary>
    public static AppVersion Current { get; } =
        AppVersion.Of(typeof(UpdateMonitor).Assembly);

    /// <summary>Raised when check state changes, so prompts can appear live.</summary>
    public event Action? Changed;

    /// <summary>The host's update mode.</summary>
    public UpdateMode Mode => this.updater.Mode;

    /// <summary>Latest compatibility and distributable release status, once checked.</summary>
    public VersionResponse? Versions { get; private set; }

    /// <summary>The compatible installable release, when one is available.</summary>
    public AppRelease? Available { get; private set; }

    /// <summary>Whether the shell should prompt: an installable release, not suppressed by the user, not dismissed.</summary>
    public bool ShouldPrompt => !this.suppressed
        && this.Available is { } release
        && (this.dismissed is null || AppVersion.Of(release).IsNewerThan(this.dismissed));

    /// <summary>
    /// Starts the background cadence once (idempotent). The first check runs
    /// immediately so a launch prompt appears without waiting a full interval.
    /// </summary>
    public void Start()
    {
        if (this.started) return;
        this.started = true;
        _ = this.RunAsync();
    }

    /// <summary>Performs one check now.</summary>
    public async Task CheckAsync(CancellationToken ct = default)
    {
        try
        {
            this.Versions = await this.releases.GetVersionsAsync(ct);
            var release = this.updater.SelectRelease(this.Versions);
            // A release is offered only when it is strictly newer than the running assembly; an
            // equal or older selection clears Available.
            this.Available = release is { } && AppVersion.Of(release).IsNewerThan(Current)
                ? release
                : null;
            // Not raised on failure, so a failed check leaves the previous Versions and Available
            // in place.
            this.Changed?.Invoke();
        }
        catch (Exception fault) when (fault is HttpRequestException
            or JsonException
            or TaskCanceledException
            or NotSupportedException)
        {
            // Network/protocol failures are silent; the next check retries.
        }
    }

    /// <summary>Dismisses the prompt for the latest checked version only.</summary>
    public void Dismiss()
    {
        if (this.Available is { } release)
        {
            // Dismissal is by version; a later check returning the same release does not prompt
            // again.
            this.dismissed = AppVersion.Of(release);
            this.Changed?.Invoke();
        }
    }

    /// <summary>
    /// Controls whether the shell shows update prompts. Re-enabling dismisses
    /// the currently available release, so only a newer one prompts.
    /// </summary>
    /// <param name="suppress"><c>true</c> to stop prompting.</param>
    public void SuppressPrompt(bool suppress)
    {
        this.suppressed = suppress;
        // Re-enabling marks the current release dismissed, so turning prompts back on does not
        // immediately show the one just suppressed.
        if (!suppress) this.Dismiss();
        this.Changed?.Invoke();
    }

    /// <summary>
    /// Starts the current compatible release's in-place installation.
    /// </summary>
    public Task InstallAsync()
    {
        // With nothing available this completes without calling the updater.
        return this.Available is { } release ? this.updater.InstallAsync(release) : Task.CompletedTask;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Cancels the background loop; after disposal Start must not be called, since the disposed
        // token source would be read.
        this.stopping.Cancel();
        this.stopping.Dispose();
    }

    /// <summary>
    /// Checks on the monitor's cadence until disposed. The first check runs immediately.
    /// </summary>
    private async Task RunAsync()
    {
        using var timer = new PeriodicTimer(Interval);
        try
        {
            // The first check runs before any tick so a launch prompt need not wait 30 minutes.
            await this.CheckAsync(this.stopping.Token);
            while (await timer.WaitForNextTickAsync(this.stopping.Token))
                await this.CheckAsync(this.stopping.Token);
        }
        catch (OperationCanceledException)
        {
            // Disposed: the monitor is going away with the app.
        }
    }
}
