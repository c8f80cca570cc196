using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Fentevex.Core.Contracts;
using Fentevex.Core.Metering;
using NodaTime;

namespace Fentevex.Shared.Services;

/// <summary>
/// The client's whole data surface. Holds every category and entry in memory and
/// serves every list, chart and aggregate out of it.
///
/// Every write bumps the clock and refreshes the derived views in the same step, so no caller can
/// observe a stale figure.
///
/// <para>Pending local changes are handed out by <see cref="TakePending"/> and folded back in,
/// together with the server's delta, by <see cref="ApplySyncAsync"/>. The cursor is taken
/// from each server answer.</para>
///
/// <para>Persisted through <c>ILocalStore</c> after every local change and every applied delta,
/// under a key per account, so the next launch is an instant display and one account's data
/// never appears under another's name on a shared browser.</para>
/// </summary>
public sealed class DataStore
{
    private static readonly JsonSerializerOptions Json = FentevexJson.CreateOptions();

    /// <summary>Storage key prefix; the rest of the key is the account's <see cref="OwnerKey"/>.</summary>
    private const string KeyPrefix = "fentevex.data.";

    private readonly ILocalStore storage;
    private readonly IClock clock;
    private readonly object gate = new();
    private readonly SemaphoreSlim writing = new(1, 1);

    private Dictionary<Guid, CategoryDto> categories = [];
    private Dictionary<Guid, EntryDto> entries = [];

    /// <summary>Changes made here that the server has not answered yet. An id leaves this
    /// set only when the exact version we sent comes back; a later edit stays pending.</summary>
    private HashSet<Guid> pendingCategories = [];
    private HashSet<Guid> pendingEntries = [];

    // Derived views, rebuilt on every change so each read is a dictionary lookup or a LINQ over
    // one pre-grouped list — never a linear scan over everything an account ever logged.
    private Dictionary<Guid, List<EntryDto>>? byCategory;
    private IReadOnlyList<CategoryDto>? sortedCategories;

    private string? owner;
    private bool dirty;
    private Task? persisting;

    public DataStore(ILocalStore storage, IClock clock)
    {
        this.storage = storage;
        this.clock = clock;
    }

    /// <summary>Raised after every change the pages should repaint for (local or synced, since
    /// every Save/Delete helper below calls AfterLocalChangeAsync → Changed).</summary>
    public event Action? Changed;

    /// <summary>Raised only after the user's OWN local edit (Save/Delete helpers below — NOT the
    /// sync path, which calls Changed directly). Wiring this to the sync engine keeps a background
    /// sync's own Changed emission from ever looping back into another sync.</summary>
    public event Action? LocalChange;

    /// <summary>False until the existing local snapshot has been read, so a page doesn't flash an
    /// empty list while that read is still in flight.</summary>
    public bool IsLoaded { get; private set; }

    /// <summary>Opaque resume cursor into the server's changes feed — 0 means "never synced".</summary>
    public long Cursor { get; private set; }

    /// <summary>When the last successful sync of any kind finished; null if it never has.</summary>
    public Instant? LastSyncAt { get; private set; }

    /// <summary>How many changes are waiting to reach the server.</summary>
    public int PendingCount
    {
        get
        {
            lock (gate) return pendingCategories.Count + pendingEntries.Count;
        }
    }

    /// <summary>Every category not yet deleted, in display order (sort order, then oldest first).
    /// Includes archived ones.</summary>
    public IReadOnlyList<CategoryDto> Categories
    {
        get
        {
            lock (gate)
            {
                // Built lazily under the lock and cached until the next Invalidate. Callers share
                // the same list instance between changes.
                return sortedCategories ??= categories.Values
                    .Where(c => !c.IsDeleted)
                    .OrderBy(c => c.SortOrder)
                    .ThenBy(c => c.CreatedAt)
                    .ToList();
            }
        }
    }

    /// <summary>The Metering list: categories not deleted and not archived.</summary>
    public IReadOnlyList<CategoryDto> ActiveCategories =>
        Categories.Where(c => !c.IsArchived).ToList();

    /// <summary>Every entry not yet deleted, across every category — the cross-category card
    /// feed.</summary>
    public IReadOnlyCollection<EntryDto> AllEntries
    {
        get
        {
            lock (gate) return entries.Values.Where(e => !e.IsDeleted).ToList();
        }
    }

    /// <summary>Null when the category is unknown or deleted — a pending delete stays deleted on
    /// screen even before the server has said so (no un-deleting flicker).</summary>
    public CategoryDto? Category(Guid id)
    {
        lock (gate)
        {
            return categories.TryGetValue(id, out var category) && !category.IsDeleted ? category : null;
        }
    }

    /// <summary>Null when the entry is unknown or deleted. Values inline, so they are one
    /// property read away.</summary>
    public EntryDto? Entry(Guid id)
    {
        lock (gate)
        {
            return entries.TryGetValue(id, out var entry) && !entry.IsDeleted ? entry : null;
        }
    }

    /// <summary>Every not-deleted entry of one category, oldest to newest — the chart's raw shape
    /// and the directory page's list. Sorted once per data change, not once per call.</summary>
    public IReadOnlyList<EntryDto> EntriesOf(Guid categoryId)
    {
        lock (gate)
        {
            // Rebuilt on first read after a change. Entries under one category are sorted by
            // Timestamp, which is not ModifiedAt. An unknown category returns an empty list, never
            // null.
            byCategory ??= entries.Values
                .Where(e => !e.IsDeleted)
                .GroupBy(e => e.CategoryId)
                .ToDictionary(g => g.Key, g => g.OrderBy(e => e.Timestamp).ToList());

            return byCategory.TryGetValue(categoryId, out var rows) ? rows : [];
        }
    }

    /// <summary>True while the change is still on this device only. Id-set membership peeks for the
    /// pages' per-card pending marker.</summary>
    public bool IsPending(Guid id)
    {
        lock (gate) return pendingCategories.Contains(id) || pendingEntries.Contains(id);
    }

    /// <summary>Loads (or, after ClearAsync, re-loads) the persisted snapshot for one account.
    /// Does nothing while that account is already loaded.</summary>
    public async Task LoadAsync(string accountKey)
    {
        var key = OwnerKey(accountKey);
        // The comparison is on the hashed key, so "Me@x" and " me@x " count as the same account
        // and do not trigger a reload.
        if (IsLoaded && owner == key) return;

        Snapshot? snapshot = null;

        try
        {
            var stored = await storage.ReadAsync(KeyPrefix + key);
            // A null read means no snapshot exists yet, and the store starts empty with Cursor 0.
            // Only a JsonException is swallowed. A storage failure is thrown to the caller, and
            // IsLoaded stays false.
            snapshot = stored is null ? null : JsonSerializer.Deserialize<Snapshot>(stored, Json);
        }
        catch (JsonException)
        {
            // A corrupt snapshot (format drift between builds) starts empty rather than
            // breaking the app shell — the next successful sync repopulates it.
        }

        lock (gate)
        {
            owner = key;
            // ToDictionary throws on a duplicate id, so a snapshot containing duplicate ids fails
            // to load here.
            categories = snapshot?.Categories.ToDictionary(c => c.Id) ?? [];
            entries = snapshot?.Entries.ToDictionary(e => e.Id) ?? [];
            pendingCategories = snapshot?.PendingCategories.ToHashSet() ?? [];
            pendingEntries = snapshot?.PendingEntries.ToHashSet() ?? [];
            Cursor = snapshot?.Cursor ?? 0;
            LastSyncAt = snapshot?.LastSyncAt;
            // The cached views belonged to the previous account's data, so they are invalidated
            // before IsLoaded turns true.
            Invalidate();
            IsLoaded = true;
        }

        Changed?.Invoke();
    }

    /// <summary>Forgets the current account's data entirely — sign-out, subscription revoked, or
    /// the server dropping an empty account — and deletes its snapshot.</summary>
    public async Task ClearAsync()
    {
        string? key;
        lock (gate)
        {
            key = owner;
            categories = [];
            entries = [];
            pendingCategories = [];
            pendingEntries = [];
            Cursor = 0;
            LastSyncAt = null;
            owner = null;
            IsLoaded = false;
            Invalidate();
        }

        // Drain any save already in flight before deleting, so a last debounced write can't land
        // on top of the delete and resurrect the snapshot.
        if (persisting is { } running) await running;
        // With no owner there is no key to delete, and only the in-memory state is reset.
        if (key is not null) await storage.DeleteAsync(KeyPrefix + key);

        Changed?.Invoke();
    }

    /// <summary>A category this device just changed or created. The id must already be the one the
    /// page holds — ids are client-minted, never server-assigned — so no remapping step is
    /// needed; ModifiedAt is this device's clock, the LWW stamp. Version and CreatedAt are
    /// kept from the stored row when there is one.</summary>
    public Task SaveCategoryAsync(CategoryDto category)
    {
        lock (gate)
        {
            var existing = categories.GetValueOrDefault(category.Id);
            // ModifiedAt is always restamped here, whatever the caller passed. Version is reset to
            // 0 for a row this store has never held.
            categories[category.Id] = category with
            {
                ModifiedAt = clock.GetCurrentInstant(),
                Version = existing?.Version ?? 0,
                CreatedAt = existing?.CreatedAt ?? category.CreatedAt,
            };
            pendingCategories.Add(category.Id);
            Invalidate();
        }
        return AfterLocalChangeAsync();
    }

    /// <summary>Soft-delete — the row stays in memory as a tombstone, ready to travel until
    /// the server confirms; the renderer never shows it afterwards, and the entries under it are
    /// dropped locally.</summary>
    public Task DeleteCategoryAsync(Guid id)
    {
        lock (gate)
        {
            if (!categories.TryGetValue(id, out var category)) return Task.CompletedTask;
            categories[id] = category with { IsDeleted = true, ModifiedAt = clock.GetCurrentInstant() };
            pendingCategories.Add(id);

            // The server tombstones the entries under it but the delta never says so — hide them now.
            foreach (var entry in entries.Values.Where(e => e.CategoryId == id).ToList())
            {
                entries.Remove(entry.Id);
                pendingEntries.Remove(entry.Id);
            }

            Invalidate();
        }
        return AfterLocalChangeAsync();
    }

    /// <summary>An entry this device just changed or created. The id must already be the one the
    /// page held when it captured the form, so no remapping is needed. Version is kept from
    /// the stored row when there is one.</summary>
    public Task SaveEntryAsync(EntryDto entry)
    {
        lock (gate)
        {
            var existing = entries.GetValueOrDefault(entry.Id);
            entries[entry.Id] = entry with
            {
                ModifiedAt = clock.GetCurrentInstant(),
                Version = existing?.Version ?? 0,
            };
            pendingEntries.Add(entry.Id);
            Invalidate();
        }
        return AfterLocalChangeAsync();
    }

    /// <summary>Soft-delete a record and shed its payload. An outbox tombstone therefore carries
    /// none of a value the user deleted.</summary>
    public Task DeleteEntryAsync(Guid id)
    {
        lock (gate)
        {
            if (!entries.TryGetValue(id, out var entry)) return Task.CompletedTask;
            // Comment and Values are cleared on the tombstone, so the persisted snapshot and the
            // outbox no longer carry the deleted content.
            entries[id] = entry with
            {
                IsDeleted = true,
                ModifiedAt = clock.GetCurrentInstant(),
                Comment = null,
                Values = [],
            };
            pendingEntries.Add(id);
            Invalidate();
        }
        return AfterLocalChangeAsync();
    }

    /// <summary>Up to <paramref name="max"/> pending changes the engine should send next: the
    /// newest versions of them as this device holds them, categories first, entries oldest change
    /// first (they may change again while in flight, and a resend of the same pair is harmless).</summary>
    public (IReadOnlyList<CategoryDto> Categories, IReadOnlyList<EntryDto> Entries) TakePending(int max)
    {
        lock (gate)
        {
            // Categories take the budget first, so entries get only what is left. With max 50 and
            // 50 pending categories, no entries are sent this round. An id whose row is gone is
            // skipped by OfType, but it stays in the pending set.
            var sentCategories = pendingCategories.Select(id => categories.GetValueOrDefault(id))
                .OfType<CategoryDto>().Take(max).ToList();

            var sentEntries = pendingEntries.Select(id => entries.GetValueOrDefault(id))
                .OfType<EntryDto>().OrderBy(e => e.ModifiedAt).Take(max - sentCategories.Count).ToList();

            return (sentCategories, sentEntries);
        }
    }

    /// <summary>Folds in one server answer: acknowledged sends clear, accepted rows yield to
    /// local edits made since they were sent (LWW), rejected ones stop being resent and are dropped
    /// unless the answer itself carries them, and the delta replaces its ids wholesale. A category
    /// the server reports deleted takes its entries with it.</summary>
    public Task ApplySyncAsync(
        IReadOnlyList<CategoryDto> sentCategories,
        IReadOnlyList<EntryDto> sentEntries,
        SyncResponse response)
    {
        lock (gate)
        {
            var rejected = response.Rejected.ToHashSet();

            foreach (var category in sentCategories.Where(c => !rejected.Contains(c.Id)))
            {
                // Matching ModifiedAt proves the server acknowledged the exact version this device
                // still holds. If the row was edited again while the send was in flight, the
                // stamps differ, and the id stays pending so the newer version goes out next push.
                if (categories.TryGetValue(category.Id, out var local) && local.ModifiedAt == category.ModifiedAt)
                {
                    pendingCategories.Remove(category.Id);
                    // A confirmed tombstone has done its job, so it is dropped from memory. A
                    // tombstone that is still unconfirmed stays, so it can be resent.
                    if (local.IsDeleted) categories.Remove(category.Id);
                }
            }

            foreach (var entry in sentEntries.Where(e => !rejected.Contains(e.Id)))
            {
                if (entries.TryGetValue(entry.Id, out var local) && local.ModifiedAt == entry.ModifiedAt)
                {
                    pendingEntries.Remove(entry.Id);
                    if (local.IsDeleted) entries.Remove(entry.Id);
                }
            }

            foreach (var id in rejected)
            {
                // Stop resending; the row itself belongs to someone else or is gone — but never
                // let a row that IS in this very response be deleted out from under its own ack.
                pendingCategories.Remove(id);
                pendingEntries.Remove(id);
                // A rejected id is removed locally unless the same response carries the server's
                // own copy of it. In that case the delta loop below installs that copy.
                if (response.Categories.All(c => c.Id != id)) categories.Remove(id);
                if (response.Entries.All(e => e.Id != id)) entries.Remove(id);
            }

            foreach (var server in response.Categories)
            {
                // Last-writer-wins applies only to server rows that are not deleted. A server
                // delete always beats a pending local edit, and the local row and its pending flag
                // are dropped.
                if (pendingCategories.Contains(server.Id)
                    && !server.IsDeleted
                    && categories.TryGetValue(server.Id, out var editedSince)
                    && editedSince.ModifiedAt > server.ModifiedAt)
                {
                    // The local row and its pending flag are left alone on purpose, so TakePending
                    // returns it again.
                    continue; // a newer local edit won this round — the next push sends it
                }

                pendingCategories.Remove(server.Id);

                if (server.IsDeleted)
                {
                    categories.Remove(server.Id);

                    // The server tombstones the children but the delta never lists them —
                    // drop them here too, or they sit in memory until the next full reload.
                    foreach (var entry in entries.Values.Where(e => e.CategoryId == server.Id).ToList())
                    {
                        entries.Remove(entry.Id);
                        pendingEntries.Remove(entry.Id);
                    }
                }
                else
                {
                    categories[server.Id] = server;
                }
            }

            foreach (var server in response.Entries)
            {
                if (pendingEntries.Contains(server.Id)
                    && !server.IsDeleted
                    && entries.TryGetValue(server.Id, out var editedSince)
                    && editedSince.ModifiedAt > server.ModifiedAt)
                {
                    continue;
                }

                pendingEntries.Remove(server.Id);

                if (server.IsDeleted) entries.Remove(server.Id);
                else entries[server.Id] = server;
            }

            // The cursor is taken from every answer as given, even when this response's rows were
            // all skipped by last-writer-wins. Skipped rows remain pending locally rather than
            // being refetched.
            Cursor = response.Cursor;
            LastSyncAt = clock.GetCurrentInstant();
            Invalidate();
        }

        // Persist and repaint happen outside the lock so that Changed handlers can call the locked
        // getters without deadlocking.
        PersistSoon();
        Changed?.Invoke();
        return Task.CompletedTask;
    }

    /// <summary>Starts a save and waits out any persist loop currently running, so a caller that
    /// needs a durable write doesn't race one already in flight.</summary>
    public async Task FlushAsync()
    {
        PersistSoon();

        // Each awaited loop may be replaced by a newer one started during the await. The wait
        // repeats until the loop just awaited is still the current reference, or persisting
        // becomes null.
        while (persisting is { } running)
        {
            await running;
            // Stop once no newer loop has been started in the meantime.
            if (ReferenceEquals(persisting, running)) break;
        }
    }

    /// <summary>A short, stable, non-reversible identity for one account — snapshot storage keys
    /// carry this instead of the raw account name, so the raw value is not repeated in every key.
    /// 24 hex chars is 96 bits.</summary>
    public static string OwnerKey(string account) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(account.Trim().ToLowerInvariant())))[..24]
            .ToLowerInvariant();

    /// <summary>Every local edit path's tail: persist, repaint, then tell the outside world this was
    /// the user's own change — the sync engine listens to LocalChange specifically so a background
    /// sync's own Changed emission (which ApplySyncAsync fires directly) can't loop back.</summary>
    private Task AfterLocalChangeAsync()
    {
        PersistSoon();
        Changed?.Invoke();
        // Changed fires before LocalChange, so pages repaint before a sync is triggered.
        LocalChange?.Invoke();
        return Task.CompletedTask;
    }

    private void Invalidate()
    {
        byCategory = null;
        sortedCategories = null;
    }

    /// <summary>Coalesces bursts of changes (a sync page's worth of applies) into one write.</summary>
    private void PersistSoon()
    {
        lock (gate)
        {
            dirty = true;
            // Only one persist loop runs at a time: when one is already running, setting dirty is
            // enough, because the loop checks dirty again before it exits. With no owner (before
            // LoadAsync or after ClearAsync) nothing is written, so no snapshot can land under a
            // null or stale key.
            if (persisting is not null || owner is null) return;
            persisting = Task.Run(PersistLoopAsync);
        }
    }

    private async Task PersistLoopAsync()
    {
        while (true)
        {
            string key;
            Snapshot snapshot;

            lock (gate)
            {
                // The loop exits and clears persisting inside the same lock that PersistSoon
                // takes, so a change made between this check and the reset either sees persisting
                // still set and leaves dirty for this check, or sees null and starts a new loop.
                // Nothing set dirty that no loop will write.
                if (!dirty || owner is null)
                {
                    persisting = null;
                    return;
                }

                // Clear dirty before taking the copy. An edit made during the awaited write sets
                // it again, and the loop then goes round once more instead of losing that edit.
                dirty = false;
                key = owner;
                // The lists are copied under the lock so that serialization outside it never
                // enumerates a dictionary that a concurrent write is changing.
                snapshot = new Snapshot
                {
                    Cursor = Cursor,
                    LastSyncAt = LastSyncAt,
                    Categories = categories.Values.ToList(),
                    Entries = entries.Values.ToList(),
                    PendingCategories = pendingCategories.ToList(),
                    PendingEntries = pendingEntries.ToList(),
                };
            }

            // Writes are serialized so two loops (one from before a ClearAsync and one after a
            // reload) can't interleave their storage calls for the same key.
            await writing.WaitAsync();
            try
            {
                await storage.WriteAsync(KeyPrefix + key, JsonSerializer.Serialize(snapshot, Json));
            }
            catch (IOException) { /* storage full / disabled — the next change retries */ }
            catch (Microsoft.JSInterop.JSException) { /* storage access denied (private mode) */ }
            catch (InvalidOperationException) { /* interop not available right now — the next change retries */ }
            finally { writing.Release(); }
        }
    }

    /// <summary>What the store writes after each change: just enough to render offline from the
    /// first frame.</summary>
    private sealed class Snapshot
    {
        /// <summary>
        /// Written as 1 into every snapshot.
        /// </summary>
        public int Format { get; set; } = 1;
        public long Cursor { get; set; }
        public Instant? LastSyncAt { get; set; }
        public List<CategoryDto> Categories { get; set; } = [];
        public List<EntryDto> Entries { get; set; } = [];
        public List<Guid> PendingCategories { get; set; } = [];
        public List<Guid> PendingEntries { get; set; } = [];
    }
}
