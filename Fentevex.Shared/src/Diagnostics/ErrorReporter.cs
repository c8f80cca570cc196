/*
 * Collects log events and crash reports in an in-memory queue and uploads them in batches to a
 * fixed endpoint. Report and the process exception handlers that Start installs all feed Enqueue.
 * Enqueue cleans each entry, folds repeats of the same signature, caps the queue and the
 * per-session total, and schedules a delayed send. The send task calls FlushAsync, which posts a
 * snapshot of the queue, removes those entries only when the server accepts them, and keeps them
 * after transient failures so the send loop retries later. A lock on gate guards the queue,
 * signature table, counters and pending send task. ReportCrash saves the queue to the store, and
 * the next Start feeds those entries back through Enqueue.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Fentevex.Core.Contracts;
using Fentevex.Core.Diagnostics;
using Fentevex.Shared.Services;
using NodaTime;

namespace Fentevex.Shared.Diagnostics;

/// <summary>
/// Remote application logging and crash reporting.
/// Events are coalesced and sent in batches while reporting is enabled.
/// </summary>
public sealed class ErrorReporter
{
    /// <summary>
    /// Used when the stored value under EnabledKey is neither "on" nor "off", including when
    /// nothing is stored.
    /// </summary>
    public const bool EnabledByDefault = true;
    public const string EnabledKey = "fentevex.errorreports";
    public const string InstallationKey = "fentevex.installation";
    public const string Endpoint = "api/diagnostics/client-logs";

    /// <summary>
    /// When the queue is full, the oldest entry is dropped to make room.
    /// </summary>
    private const int MaxQueued = 50;
    private const int MaxReportsPerSession = 100;
    /// <summary>
    /// When a new signature arrives and the table already holds this many, the whole table is
    /// cleared, so repeat suppression starts over.
    /// </summary>
    private const int MaxSignatures = 500;
    private static readonly TimeSpan SendDelay = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan RetryDelay = TimeSpan.FromMinutes(1);
    private static readonly Duration RepeatWindow = Duration.FromMinutes(10);
    private static readonly JsonSerializerOptions Json = FentevexJson.CreateOptions();

    private readonly object gate = new();
    private readonly List<ClientLogEntry> queue = new();
    private readonly Dictionary<string, Seen> seen = new();
    private readonly HttpClient http;
    private readonly Lazy<ClientDescription> client;
    private readonly IClock clock;
    private readonly IErrorReportStore store;
    private readonly IServiceProvider services;
    /// <summary>
    /// Counts entries accepted into the queue and is never reset, so at most MaxReportsPerSession
    /// entries are queued per instance.
    /// </summary>
    private int reported;
    /// <summary>
    /// Stays null until IsEnabledAsync loads it. Enqueue drops entries only when this is explicitly
    /// false, so events raised earlier are still queued.
    /// </summary>
    private bool? enabled;
    /// <summary>
    /// Set when the server answers 404 or 410. After that Enqueue accepts nothing and no further
    /// send is scheduled.
    /// </summary>
    private bool stopped;
    private bool started;
    private string? installationId;
    /// <summary>
    /// At most one pending send task exists. SendAfterAsync clears it in its finally block.
    /// </summary>
    private Task? sending;

    public string SessionId { get; } = NewId();

    public ErrorReporter(HttpClient http, Func<ClientDescription> describe, IClock clock,
        IErrorReportStore store, IServiceProvider services)
    {
        this.http = http;
        client = new Lazy<ClientDescription>(describe);
        this.clock = clock;
        this.store = store;
        this.services = services;
    }

    public string? Page { get; set; }

    /// <summary>
    /// Resolved from the service provider on every use, not captured in the constructor.
    /// </summary>
    private IPreferenceStorage Storage => services.GetRequiredService<IPreferenceStorage>();

    /// <summary>Installs process handlers and sends reports saved by a previous crash.</summary>
    public void Start()
    {
        lock (gate)
        {
            // A second Start returns here, so the handlers are attached only once.
            if (started)
            {
                return;
            }

            started = true;
        }

        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

        try
        {
            // Entries saved by ReportCrash pass through Enqueue, so they are deduplicated and
            // capped like new events.
            foreach (ClientLogEntry entry in store.TakeAll())
            {
                Enqueue(entry);
            }
        }
        catch (Exception exception)
        {
            Trace(exception);
        }
    }

    public void Report(ClientLogLevel level, string category, string message, Exception? exception = null)
    {
        try
        {
            Enqueue(new ClientLogEntry(
                clock.GetCurrentInstant(),
                level,
                category,
                message,
                exception?.GetType().FullName,
                exception?.ToString(),
                Page));
        }
        catch (Exception reportException)
        {
            Trace(reportException);
        }
    }

    /// <summary>Persists a terminal event to send on the next start.</summary>
    public void ReportCrash(Exception exception)
    {
        // Reporting first puts the crash entry into the queue before the queue is saved.
        Report(ClientLogLevel.Critical, "Crash", exception.Message, exception);

        try
        {
            lock (gate)
            {
                // Saves every entry still queued, not only the crash, under the lock so the
                // snapshot is consistent.
                store.Save(queue.ToArray());
            }
        }
        catch (Exception saveException)
        {
            Trace(saveException);
        }
    }

    public async Task<bool> IsEnabledAsync()
    {
        if (enabled is { } value)
        {
            return value;
        }

        string? stored = await Storage.GetAsync(EnabledKey);
        enabled = stored switch
        {
            "on" => true,
            "off" => false,
            _ => EnabledByDefault,
        };

        return enabled.Value;
    }

    public async Task SetEnabledAsync(bool value)
    {
        enabled = value;
        await Storage.SetAsync(EnabledKey, value ? "on" : "off");

        if (!value)
        {
            lock (gate)
            {
                // Later events are also refused, because Enqueue returns while enabled is false.
                queue.Clear();
            }
        }
    }

    public async Task<string> GetInstallationIdAsync()
    {
        if (installationId is not null)
        {
            return installationId;
        }

        string? current = await Storage.GetAsync(InstallationKey);
        if (string.IsNullOrWhiteSpace(current))
        {
            // A blank or missing stored id is replaced once and persisted. Later calls use the
            // cached field.
            current = NewId();
            await Storage.SetAsync(InstallationKey, current);
        }

        return installationId = current;
    }

    public async Task<bool> FlushAsync(CancellationToken ct = default)
    {
        if (!await IsEnabledAsync().ConfigureAwait(false))
        {
            lock (gate)
            {
                queue.Clear();
            }

            // Returning true tells SendAfterAsync there is nothing to retry.
            return true;
        }

        ClientLogEntry[] batch;
        lock (gate)
        {
            // Only copies the entries. They stay queued until the server accepts them.
            batch = queue.Take(ClientLogRules.MaxEntriesPerRequest).ToArray();
        }

        if (batch.Length == 0)
        {
            return true;
        }

        ClientDescription description = client.Value;
        ClientInfo info = new(
            description.Platform,
            UpdateMonitor.Current.ToString(),
            description.OsVersion,
            description.Device,
            System.Globalization.CultureInfo.CurrentUICulture.Name,
            await GetInstallationIdAsync().ConfigureAwait(false),
            SessionId);

        try
        {
            using HttpRequestMessage request = new(HttpMethod.Post, Endpoint)
            {
                Content = JsonContent.Create(new ClientLogRequest(info, batch), options: Json),
            };
            request.Headers.Add("X-Requested-With", "Fentevex");

            using HttpResponseMessage response = await http.SendAsync(request, ct).ConfigureAwait(false);

            // The server no longer has diagnostics enabled. Disable locally and
            // do not retain derived reports that cannot be delivered.
            if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone)
            {
                lock (gate)
                {
                    stopped = true;
                    queue.Clear();
                }

                return true;
            }

            // Transient transport/server error: retain and retry later.
            if (response.StatusCode is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests
                or >= HttpStatusCode.InternalServerError)
            {
                // Returning false keeps the batch queued, and SendAfterAsync reschedules after
                // RetryDelay.
                return false;
            }

            lock (gate)
            {
                // Entries are matched by reference, so entries queued during the upload stay. Any
                // status not handled above, including other client errors, counts as delivered
                // here.
                queue.RemoveAll(entry => Array.Exists(batch, sent => ReferenceEquals(sent, entry)));
            }

            return true;
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            // Offline/captive portal/timeout: retain. Never throw out of telemetry.
            return false;
        }
    }

    /// <summary>
    /// Keeps the first 12 of the GUID's 32 hex digits.
    /// </summary>
    private static string NewId() => Guid.NewGuid().ToString("N")[..12];

    private static void Trace(Exception exception)
    {
        // Deliberately silent. Error reporting must never create an application error.
    }

    private void Enqueue(ClientLogEntry entry)
    {
        entry = ClientLogRules.Clean(entry);
        string signature = ClientLogRules.Signature(entry);
        Instant now = clock.GetCurrentInstant();

        lock (gate)
        {
            if (stopped || enabled == false)
            {
                return;
            }

            if (seen.TryGetValue(signature, out Seen? previous))
            {
                // The window counts from the last queued occurrence. Example: an entry queued at
                // 0:00, with repeats at 0:03 and 0:07, leaves Repeats at 2. A repeat at 0:12 is
                // then queued with Count 1 + 2 = 3.
                if (now - previous.LastReported < RepeatWindow)
                {
                    seen[signature] = previous with { Repeats = previous.Repeats + entry.Count };
                    return;
                }

                entry = entry with { Count = entry.Count + previous.Repeats };
            }
            else if (seen.Count >= MaxSignatures)
            {
                seen.Clear();
            }

            // Recorded even when the session cap below drops the entry, so its repeats are still
            // suppressed.
            seen[signature] = new Seen(now, 0);

            if (reported >= MaxReportsPerSession)
            {
                return;
            }

            reported++;
            if (queue.Count >= MaxQueued)
            {
                queue.RemoveAt(0);
            }

            queue.Add(entry);
            // Runs inside the lock, so the check and assignment of sending cannot race with
            // another Enqueue or with the finally block in SendAfterAsync.
            ScheduleSend(SendDelay);
        }
    }

    private void ScheduleSend(TimeSpan delay)
    {
        // Starts a task only if none is pending. Entries queued meanwhile go out with that task's
        // flush.
        sending ??= SendAfterAsync(delay);
    }

    private async Task SendAfterAsync(TimeSpan delay)
    {
        bool retry = false;

        try
        {
            // Events arriving during this delay are sent together.
            await Task.Delay(delay).ConfigureAwait(false);
            bool complete = await FlushAsync().ConfigureAwait(false);
            retry = !complete;
        }
        catch (Exception exception)
        {
            Trace(exception);
            retry = true;
        }
        finally
        {
            lock (gate)
            {
                // Cleared under the lock before rescheduling, so entries enqueued while the flush
                // ran are picked up by the next send.
                sending = null;
                if (queue.Count > 0 && !stopped)
                {
                    // After a failed upload wait longer; otherwise send the
                    // remaining events after the short batching delay.
                    ScheduleSend(retry ? RetryDelay : SendDelay);
                }
            }
        }
    }

    private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // Thrown objects that are not Exception instances are ignored.
        if (e.ExceptionObject is not Exception exception)
        {
            return;
        }

        // When the process is terminating, the queue is also saved so it can be sent on the next
        // start.
        if (e.IsTerminating)
        {
            ReportCrash(exception);
        }
        else
        {
            Report(ClientLogLevel.Critical, "AppDomain", exception.Message, exception);
        }
    }

    private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        // Flatten unwraps nested AggregateExceptions, so each inner exception becomes its own
        // report.
        foreach (Exception exception in e.Exception.Flatten().InnerExceptions)
        {
            Report(ClientLogLevel.Error, "TaskScheduler", exception.Message, exception);
        }
    }

    private sealed record Seen(Instant LastReported, int Repeats);
}
