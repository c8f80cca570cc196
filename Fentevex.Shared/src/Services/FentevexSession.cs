using NodaTime;

namespace Fentevex.Shared.Services;

/// <summary>
/// A signed-in session: it loads what is cached locally on launch and only then catches up with the
/// server, so the app works offline and starts quickly.
/// </summary>
public sealed class FentevexSession
{
  private readonly IAccountService accounts;
  private readonly DataStore store;
  private readonly SyncService sync;
  private readonly AppPreferences preferences;
  private readonly IClock clock;
  /// <summary>
  /// Holds the one start in flight or done, so parallel callers share it; reset on sign-out so the
  /// next session starts afresh.
  /// </summary>
  private Task? starting;

  public FentevexSession(IAccountService accounts, DataStore store, SyncService sync, AppPreferences preferences, IClock clock)
  {
    this.accounts = accounts;
    this.store = store;
    this.sync = sync;
    this.preferences = preferences;
    this.clock = clock;
  }

  /// <summary>The current moment in the effective zone; the reference for "today" throughout the app.</summary>
  public LocalDateTime Now => clock.GetCurrentInstant().InZone(preferences.TimeZone).LocalDateTime;

  public LocalDate Today => Now.Date;

  public Task<bool> SyncAsync() => sync.SyncNowAsync();

  /// <summary>
  /// The first call runs the start; later calls await the same task, even after it completed or
  /// failed.
  /// </summary>
  public Task StartAsync() => starting ??= StartCoreAsync();

  private async Task StartCoreAsync()
  {
    var state = await accounts.GetStateAsync();

    // The local data first, so the UI above shows something right away.
    await store.LoadAsync(state.Id ?? state.Email ?? state.Name ?? "account");

    // Sync begins only after the local data is loaded, so server changes merge into a loaded
    // store.
    sync.Start();
  }

  /// <summary>
  /// Uploads pending changes, so that work is not lost when they are discarded; the number of changes
  /// still pending afterwards tells whether to warn the person that signing out would lose some.
  /// </summary>
  public async Task<int> PrepareSignOutAsync()
  {
    // Skips the request when nothing is pending, so sign-out works offline without delay.
    if (store.PendingCount > 0)
      await sync.SyncNowAsync();
    return store.PendingCount;
  }

  public async Task SignOutAsync()
  {
    // Stopped before clearing, so a running sync cannot write into the emptied store.
    sync.Stop();
    await store.ClearAsync();
    starting = null;
    // The server is told last; the local data is already gone even if this call fails.
    await accounts.LogoutAsync();
  }

  /// <summary>Discards the local data without signing out.</summary>
  public async Task ForgetLocalDataAsync()
  {
    // Same order as signing out, but the account stays signed in and StartAsync can load again.
    sync.Stop();
    await store.ClearAsync();
    starting = null;
  }
}
