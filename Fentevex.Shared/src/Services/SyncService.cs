using System.Net;
using System.Text.Json;
using Fentevex.Core.Contracts;
using Fentevex.Core.Metering;
using Fentevex.Core.Validation;

namespace Fentevex.Shared.Services;

/// <summary>
/// Drives client-server synchronization.
/// <para>
/// <b>Strategy.</b> Push-first delta sync. Local changes enqueue as pending;
/// <see cref="DataStore.LocalChange"/> triggers a debounced sync, and a periodic timer
/// is only the backstop. Each round sends a batch of pending changes together with the
/// client's cursor and applies the server's response. <see cref="SyncResponse.HasMore"/>
/// drives a drain loop so large catch-ups run immediately rather than waiting.
/// </para>
/// </summary>
/// <remarks>
/// Operational faults (network, API, protocol/serialization) are handled here and
/// surface as <see cref="SyncState"/>. Other exceptions are programmer errors and are
/// allowed to propagate.
/// </remarks>
public sealed class SyncService : IAsyncDisposable
{
    /// <summary>
    /// Safety cap on rounds in a single drain; bounds a server that keeps returning
    /// <see cref="SyncResponse.HasMore"/>.
    /// </summary>
    private const int MaxRounds = 200;

    /// <summary>
    /// Runs as a backstop only; the debounced push after each local change does the prompt work.
    /// </summary>
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(5);
    /// <summary>
    /// A burst of edits within 1.5 seconds of each other collapses into one push, since each change
    /// restarts the delay.
    /// </summary>
    private static readonly TimeSpan Debounce = TimeSpan.FromSeconds(1.5);

    private DataStore store;
    private FentevexApiClient api;
    /// <summary>
    /// One permit, so sync cycles never overlap; a second caller waits for the running cycle to
    /// finish.
    /// </summary>
    private readonly SemaphoreSlim running = new(1, 1);
    /// <summary>
    /// Lives as long as the service and cancels the periodic loop and any debounced push on
    /// disposal.
    /// </summary>
    private readonly CancellationTokenSource stopping = new();
    private CancellationTokenSource? debounce;
    /// <summary>The running loop's timer; Stop disposes it, which ends that loop's wait.</summary>
    private PeriodicTimer? timer;
    /// <summary>
    /// Guards Start and Stop so the event handler is attached at most once and the periodic loop is
    /// started once.
    /// </summary>
    private bool started;

    /// <summary>
    /// Creates the service. Dependencies are normally supplied by the DI container;
    /// tests may supply substitutes.
    /// </summary>
    public SyncService(DataStore store, FentevexApiClient api)
    {
        this.store = store;
        this.api = api;
    }

    /// <summary>
    /// Raised when sync state changes so the UI can reflect sync availability without
    /// polling.
    /// </summary>
    public event Action? Changed;

    /// <summary>Current synchronization state.</summary>
    public SyncState State { get; private set; } = SyncState.Idle;

    /// <summary>When the last successful sync completed, if any.</summary>
    public NodaTime.Instant? LastSyncAt => store.LastSyncAt;

    /// <summary>Changes recorded locally but not yet acknowledged by the server.</summary>
    public int Pending => store.PendingCount;

    /// <summary>Starts watching local changes and the periodic backstop.</summary>
    public void Start()
    {
        // A second Start would subscribe twice and launch a second periodic loop.
        if (started) return;
        started = true;
        store.LocalChange += this.OnLocalChange;
        // Fire-and-forget; cancellation through the stopping token ends the loop.
        _ = this.RunPeriodicallyAsync();
    }

    /// <summary>
    /// Stops watching local changes and cancels a pending debounced sync.
    /// Idempotent.
    /// </summary>
    public void Stop()
    {
        if (!started) return;
        started = false;
        store.LocalChange -= this.OnLocalChange;
        // Cancels only the delay of a pending debounced push and the loop's wait; a cycle already
        // in flight runs to completion.
        this.debounce?.Cancel();
        this.timer?.Dispose();
    }

    /// <summary>
    /// Runs a sync cycle now. Safe to call from UI actions; an in-flight cycle is
    /// waited for rather than overlapped.
    /// </summary>
    public async Task<bool> SyncNowAsync(CancellationToken ct = default)
    {
        // Before the store has loaded there is no cursor or pending state to send, so no sync is
        // attempted.
        if (!store.IsLoaded) return false;

        // Cancellation while waiting throws before the try block, so the semaphore is never
        // released without having been taken.
        await this.running.WaitAsync(ct);
        try
        {
            this.SetState(SyncState.Syncing);

            // At most 200 rounds of up to 1000 changes each per category and entry batch, so a
            // single call pushes at most 200,000 of each before returning.
            for (var round = 0; round < MaxRounds; round++)
            {
                (var categories, var entries) = store.TakePending(MeteringRules.MaxChangesPerSync);

                var response = await api.SyncAsync(
                    new SyncRequest(store.Cursor, categories, entries),
                    ct);
                // The taken batch is passed back so the store can mark exactly those changes as
                // acknowledged.
                await store.ApplySyncAsync(categories, entries, response);

                // Done once the server has nothing more and nothing is left to push.
                if (!response.HasMore && store.PendingCount == 0)
                {
                    this.SetState(SyncState.Idle);

                    return true;
                }

                // Nothing was sent and the server has nothing more: no progress is possible.
                if (!response.HasMore && categories.Count + entries.Count == 0) break;
            }

            this.SetState(SyncState.Idle);

            // Reached after a break or the round cap; true only if everything local was
            // acknowledged.
            return store.PendingCount == 0;
        }
        // Only operational faults are handled here and surfaced through SyncState; any
        // other exception is a programmer error and is allowed to propagate.
        catch (HttpRequestException)
        {
            this.SetState(SyncState.Offline);

            return false;
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // A request timeout, not caller cancellation.
            this.SetState(SyncState.Offline);

            return false;
        }
        catch (ApiException fault) when (fault.Status == HttpStatusCode.Unauthorized)
        {
            // An unauthorized response is not shown as an error state; the cycle simply reports
            // failure.
            this.SetState(SyncState.Idle);

            return false;
        }
        catch (Exception fault) when (fault is ApiException
            or JsonException
            or NotSupportedException)
        {
            this.SetState(SyncState.Error);

            return false;
        }
        finally
        {
            this.running.Release();
        }
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        this.Stop();
        await this.stopping.CancelAsync();
        this.stopping.Dispose();
    }

    private void OnLocalChange()
    {
        // Supersedes the previous debounce, so only the latest change within the window triggers a
        // push.
        this.debounce?.Cancel();
        this.debounce = new CancellationTokenSource();
        var token = this.debounce.Token;

        // Fire-and-forget debounced push, tied to the service lifetime: a pending
        // push is cancelled on shutdown.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(Debounce, token);
                // The debounce token is not passed here, so a later change can no longer cancel a
                // push that has started.
                await this.SyncNowAsync(this.stopping.Token);
            }
            catch (OperationCanceledException)
            {
                // The debounce was superseded (or the service is stopping); the newer
                // change schedules its own push.
            }
        });

        // Raised so the UI can refresh the pending count right after a local change, before the
        // push runs.
        this.Changed?.Invoke();
    }

    private async Task RunPeriodicallyAsync()
    {
        using var timer = this.timer = new PeriodicTimer(Interval);
        try
        {
            // The first sync runs immediately; later ones follow the timer.
            do
            {
                await this.SyncNowAsync(this.stopping.Token);
            }
            // Stop ends the loop: the started check after a sync, the disposed timer during a wait.
            while (this.started
                && await timer.WaitForNextTickAsync(this.stopping.Token));
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void SetState(SyncState state)
    {
        this.State = state;
        this.Changed?.Invoke();
    }
}
