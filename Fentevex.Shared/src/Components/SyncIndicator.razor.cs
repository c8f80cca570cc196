using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Fentevex.Shared.Localization;
using Fentevex.Shared.Services;
using NodaTime;
using NodaTime.Extensions;

namespace Fentevex.Shared.Components;

/// <summary>
/// The one place that says whether the saved copy on this device is current,
/// and the one place a sync can be started by hand.
///
/// Tapping it both shows the detail and retries: most of what it says is
/// "nothing here is wrong, it will sort itself out when the connection is
/// there", and that is only true if something keeps trying.
///
/// Icon colour states the sync state (synced / pending / offline / error),
/// not the count; the count is shown inside the indicator.
/// </summary>
public partial class SyncIndicator : IDisposable
{
    [Inject]
    IStringLocalizer<AppStrings> L { get; set; } = null!;

    [Inject]
    IClock Clock { get; set; } = null!;

    [Inject]
    DataStore Store { get; set; } = null!;

    [Inject]
    SyncService Sync { get; set; } = null!;

    /// <summary>
    /// Offline and Error override the pending count; otherwise any pending change shows as
    /// "pending" even while syncing.
    /// </summary>
    string Css => Sync.State switch
    {
        SyncState.Offline => "offline",
        SyncState.Error   => "error",
        _                 => Store.PendingCount > 0 ? "pending" : "ok",
    };

    string IconName => Sync.State switch
    {
        SyncState.Syncing => "refresh",
        SyncState.Offline or SyncState.Error => "cloud-off",
        _ => Store.PendingCount > 0 ? "refresh" : "cloud-check",
    };

    /// <summary>
    /// Arm order matters: the Syncing, Offline and Error states win over the pending count, and the
    /// last-sync time is shown only when nothing is pending.
    /// </summary>
    string Title => Sync.State switch
    {
        SyncState.Syncing => L["Sync_Running"].Value,
        SyncState.Offline => L["Sync_Offline", Store.PendingCount].Value,
        SyncState.Error   => L["Sync_Error"].Value,
        _ when Store.PendingCount > 0
            => L["Sync_Pending", Store.PendingCount].Value,
        _ when Sync.LastSyncAt is { } last
                         => L["Sync_Done",
                              Display.Time(last.InZone(DateTimeZoneProviders.Tzdb.GetSystemDefault()).TimeOfDay)].Value,
        _                => L["Sync_Never"].Value,
    };

    /// <summary>
    /// Both services can change what the indicator says, so it listens to each.
    /// </summary>
    protected override void OnInitialized()
    {
        Sync.Changed  += OnChanged;
        Store.Changed += OnChanged;
    }

    /// <summary>
    /// Events may fire off the render thread; InvokeAsync marshals the re-render.
    /// </summary>
    void OnChanged() => InvokeAsync(StateHasChanged);

    Task SyncAsync() => Sync.SyncNowAsync();

    /// <summary>
    /// Unsubscribes so the long-lived services do not keep this component alive or call into it
    /// after removal.
    /// </summary>
    public void Dispose()
    {
        Sync.Changed  -= OnChanged;
        Store.Changed -= OnChanged;
    }
}
