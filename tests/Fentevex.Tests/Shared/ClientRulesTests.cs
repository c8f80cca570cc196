/*
 * Tests the client services without a screen: the DataStore's per-account persistence, pending
 * queue and sync merging; Display and CategorySummary formatting and period comparison;
 * AppPreferences cultures and stored values; UpdateMonitor; and ErrorReporter with its logging
 * provider. DataStore tests share one MemoryStorage and FakeClock across the stores a test
 * creates, so a new store reads what an earlier one flushed. Tests that need the app's wiring
 * build an AppHost and answer its requests through the fake network.
 */
using System.Globalization;
using System.Net;
using System.Text.Json;
using Fentevex.Core.Contracts;
using Fentevex.Core.Metering;
using Fentevex.Shared.Diagnostics;
using Fentevex.Shared.Localization;
using Fentevex.Shared.Services;
using Fentevex.Tests.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using NodaTime;
using NodaTime.Testing;

namespace Fentevex.Tests.Shared;

public class DataStoreTests
{
    /// <summary>
    /// Shared by every store the test creates, so it plays the part of the device's disk.
    /// </summary>
    private readonly MemoryStorage storage = new();
    private readonly FakeClock clock = new(AppHost.Start);

    private DataStore NewStore() => new(storage, clock);

    /// <summary>
    /// A sync answer with the given cursor and empty lists for anything not passed.
    /// </summary>
    private static SyncResponse Answer(long cursor, IReadOnlyList<CategoryDto>? categories = null,
        IReadOnlyList<EntryDto>? entries = null, IReadOnlyList<Guid>? rejected = null) =>
        new(cursor, false, categories ?? [], entries ?? [], rejected ?? []);

    [Fact]
    public async Task Data_is_kept_per_account()
    {
        var store = NewStore();
        await store.LoadAsync("ana@example.com");
        var category = Make.Category();
        await store.SaveCategoryAsync(category);
        await store.FlushAsync();

        var again = NewStore();
        // Account ids are matched after trimming and ignoring case, and a change not yet synced is
        // still pending after the reload.
        await again.LoadAsync(" Ana@Example.com ");
        Assert.Equal(category.Id, Assert.Single(again.Categories).Id);
        Assert.True(again.IsPending(category.Id));

        var other = NewStore();
        await other.LoadAsync("bob@example.com");
        Assert.Empty(other.Categories);

        // Clear removes the account's saved data, so a fresh store for the same id starts empty.
        await again.ClearAsync();
        var cleared = NewStore();
        await cleared.LoadAsync("ana@example.com");
        Assert.Empty(cleared.Categories);
    }

    [Fact]
    public async Task Saves_and_deletes_become_pending_and_are_taken_categories_first()
    {
        var store = NewStore();
        await store.LoadAsync("a");
        var category = Make.Category();
        var entry = Make.Entry(category, new LocalDateTime(2026, 3, 5, 8, 0), 4);
        await store.SaveCategoryAsync(category);
        await store.SaveEntryAsync(entry);
        Assert.Equal(2, store.PendingCount);
        // Saving stamps ModifiedAt with the store's clock.
        Assert.Equal(clock.GetCurrentInstant(), store.Category(category.Id)!.ModifiedAt);

        // With a limit of 1 and categories taken first, the category fills the batch and the entry
        // waits.
        var (categories, entries) = store.TakePending(1);
        Assert.Single(categories);
        Assert.Empty(entries);

        await store.DeleteEntryAsync(entry.Id);
        Assert.Null(store.Entry(entry.Id));
        // A deleted entry leaves the store but goes out as a tombstone: flagged deleted, with no
        // values.
        var tombstone = Assert.Single(store.TakePending(10).Entries);
        Assert.True(tombstone.IsDeleted);
        Assert.Empty(tombstone.Values);

        await store.DeleteCategoryAsync(category.Id);
        Assert.Empty(store.Categories);
        // After the category is deleted, no entry is offered for sending.
        Assert.Empty(store.TakePending(10).Entries);
    }

    [Fact]
    public async Task Sync_answer_acknowledges_rejects_and_applies_the_delta()
    {
        var store = NewStore();
        await store.LoadAsync("a");
        var kept = Make.Category(name: "Kept");
        var refused = Make.Category(name: "Refused");
        var conflict = Make.Category(name: "Conflict");
        foreach (var c in new[] { kept, refused, conflict })
            await store.SaveCategoryAsync(c);
        var (sent, sentEntries) = store.TakePending(10);

        // The server's copy of the conflicting category, an hour newer than what was sent.
        var serverCopy = store.Category(conflict.Id)! with { Name = "Server's", ModifiedAt = AppHost.Start.Plus(Duration.FromHours(1)) };
        var fromElsewhere = Make.Category(name: "Elsewhere");
        // Refused and conflict are both rejected; refused comes back with no server row and is
        // dropped locally, conflict is replaced by the server copy, and a category from elsewhere
        // is added.
        await store.ApplySyncAsync(sent, sentEntries,
            Answer(7, [serverCopy, fromElsewhere], rejected: [refused.Id, conflict.Id]));

        Assert.Equal(0, store.PendingCount);
        // The cursor comes from the answer, and LastSyncAt from the clock.
        Assert.Equal(7, store.Cursor);
        Assert.Equal(clock.GetCurrentInstant(), store.LastSyncAt);
        Assert.Null(store.Category(refused.Id));
        Assert.Equal("Server's", store.Category(conflict.Id)!.Name);
        Assert.Equal(["Elsewhere", "Kept", "Server's"], store.Categories.Select(c => c.Name).Order());
    }

    [Fact]
    public async Task A_newer_local_edit_stays_pending_and_a_server_delete_wins()
    {
        var store = NewStore();
        await store.LoadAsync("a");
        var category = Make.Category();
        var entry = Make.Entry(category, new LocalDateTime(2026, 3, 5, 8, 0), 4);
        await store.SaveCategoryAsync(category);
        await store.SaveEntryAsync(entry);
        var (sent, sentEntries) = store.TakePending(10);

        // Edited again while the send was in flight.
        clock.Advance(Duration.FromMinutes(1));
        await store.SaveCategoryAsync(category with { Name = "Edited" });
        var echoed = sent[0];
        // The echo matches what was sent, but the category changed after sending, so it stays
        // pending with the local name; the unchanged entry is acknowledged.
        await store.ApplySyncAsync(sent, sentEntries, Answer(1, [echoed], [sentEntries[0]]));
        Assert.True(store.IsPending(category.Id));
        Assert.False(store.IsPending(entry.Id));
        Assert.Equal("Edited", store.Category(category.Id)!.Name);

        // Deleted on the server: the local edit and the category's entries go.
        await store.ApplySyncAsync([], [], Answer(2, [echoed with { IsDeleted = true }]));
        // A server tombstone removes the category with its entries and drops the pending local
        // edit, leaving nothing to send.
        Assert.Null(store.Category(category.Id));
        Assert.Empty(store.EntriesOf(category.Id));
        Assert.Equal(0, store.PendingCount);
    }
}

public class DisplayAndSummaryTests
{
    /// <summary>
    /// A localizer that returns each key as its own text, and with arguments "key:arg1,arg2", so a
    /// test can see which key a formatter chose.
    /// </summary>
    private sealed class Keys : IStringLocalizer<AppStrings>
    {
        public LocalizedString this[string name] => new(name, name);

        public LocalizedString this[string name, params object[] arguments] => new(name, name + ":" + string.Join(",", arguments));

        public IEnumerable<LocalizedString> GetAllStrings(bool includeParentCultures) => [];
    }

    [Fact]
    public void Display_follows_the_current_culture()
    {
        // The culture is set on the running thread, so the test restores the earlier one in
        // finally.
        var before = CultureInfo.CurrentCulture;
        try
        {
            CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
            // German groups thousands with a dot and writes the month name in full.
            Assert.Equal("12.345", Display.Number(12345L));
            Assert.Equal("5. März 2026", Display.Date(new LocalDate(2026, 3, 5)));
            CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("en-US");
            Assert.Equal("1,234.5", Display.Number(1234.5m, 1));
            Assert.Equal("Mar 5, 2026", Display.Date(new LocalDate(2026, 3, 5)));
            // April lies in the second quarter; the year follows the slash in two digits.
            Assert.Equal("Q2/26", Display.PeriodShort(new Keys(), new LocalDate(2026, 4, 1), PeriodUnit.Quarter));
        }
        finally
        {
            CultureInfo.CurrentCulture = before;
        }
    }

    [Fact]
    public void Display_phrases_and_labels()
    {
        var l = new Keys();
        var today = new LocalDate(2026, 3, 5);
        // A date after today is still described as today.
        Assert.Equal("Relative_Today", Display.Ago(l, today.PlusDays(2), today));
        Assert.Equal("Relative_Yesterday", Display.Ago(l, today.PlusDays(-1), today));
        Assert.StartsWith("Relative_DaysAgo:", Display.Ago(l, today.PlusDays(-3), today));
        Assert.StartsWith("Relative_YesterdayAt:", Display.Moment(l, today.PlusDays(-1).At(new LocalTime(9, 0)), today));
        // A month back, the moment is shown as a plain date and time without a relative phrase.
        Assert.DoesNotContain("Relative_", Display.Moment(l, today.PlusMonths(-1).At(new LocalTime(9, 0)), today));
        // Without a field the label is a count; yes/no fields count yeses, meter readings show
        // consumption, and other fields follow their aggregation.
        Assert.Equal("Aggregation_Count", Display.AggregationLabel(l, null));
        Assert.Equal("Aggregation_YesCount", Display.AggregationLabel(l, Make.Field(FieldType.YesNo)));
        Assert.Equal("Aggregation_Consumption", Display.AggregationLabel(l, Make.Field(FieldType.MeterReading)));
        Assert.Equal("Aggregation_Sum", Display.AggregationLabel(l, Make.Field(FieldType.Duration)));
        Assert.Equal("Aggregation_Average", Display.AggregationLabel(l, Make.Field(aggregation: Aggregation.Average)));
        Assert.Equal("status--risk", Display.StateClass(Fentevex.Core.Analytics.GoalState.AtRisk));
        Assert.Equal("status--none", Display.StateClass(Fentevex.Core.Analytics.GoalState.NoData));
    }

    [Fact]
    public void Summary_compares_the_current_period_with_the_one_before()
    {
        // A goal of at least 20 per week, with a daily reminder at 8:00.
        var category = Make.Category(direction: GoalDirection.AtLeast, target: 20,
            reminder: new ReminderDto(ReminderFrequency.Daily, new LocalTime(8, 0)));
        var monday = new LocalDate(2026, 3, 2);
        // Seven days of the previous week at 2 each, then Monday and Tuesday of this week at 7
        // each, entered at 7:00.
        var entries = Make.Daily(category, monday.PlusDays(-7), 7, 2);
        entries.AddRange(Make.Daily(category, monday, 2, 7, hour: 7));
        // Worked through at Wednesday 9:00: the current week holds 7 + 7 = 14, the same as the
        // previous week's 7 × 2 = 14, so the change is 0; nothing is entered today after the 8:00
        // reminder, so it is due; and nine days in a row give a streak of 9.
        var summary = CategorySummary.Create(category, entries, monday.PlusDays(2).At(new LocalTime(9, 0)));
        Assert.Equal(8, summary.Recent.Count);
        Assert.Equal(14m, summary.Current!.Value);
        Assert.Equal(0m, summary.Change);
        Assert.True(summary.IsDue);
        Assert.Equal(entries[^1], summary.LastEntry);
        Assert.Equal(9, summary.Streak!.Current);
        Assert.NotNull(summary.Goal);
    }
}

public class PreferencesAndUpdatesTests
{
    [Fact]
    public void Culture_follows_the_language_and_returns_to_the_device()
    {
        var device = CultureInfo.CurrentUICulture;
        try
        {
            // "de" sets both the current and the default thread cultures to de-DE.
            AppPreferences.ApplyCulture("de");
            Assert.Equal("de-DE", CultureInfo.CurrentCulture.Name);
            Assert.Equal("de-DE", CultureInfo.DefaultThreadCurrentUICulture!.Name);
            AppPreferences.ApplyCulture("en");
            Assert.Equal("en-US", CultureInfo.CurrentUICulture.Name);
            // "system" goes back to the device's UI culture captured at the start.
            AppPreferences.ApplyCulture("system");
            Assert.Equal(device.Name, CultureInfo.CurrentUICulture.Name);
            // A language the app does not support has no culture.
            Assert.Null(AppPreferences.CultureFor("fr"));
        }
        finally
        {
            // Restores the device culture even when an assertion fails.
            AppPreferences.ApplyCulture("system");
        }
    }

    [Fact]
    public async Task Preferences_drop_unknown_values_on_load()
    {
        await using var host = new AppHost();
        // An upper-case language and an unknown zone are dropped on load, while a known theme is
        // kept.
        host.Storage.Values["fentevex.language"] = "DE";
        host.Storage.Values["fentevex.theme"] = "dark";
        host.Storage.Values["fentevex.timezone"] = "Mars/Base";
        var preferences = host.Services.GetRequiredService<AppPreferences>();
        await preferences.LoadAsync();
        Assert.Equal("system", preferences.Language);
        Assert.Equal("dark", preferences.Theme);
        Assert.Equal(AppPreferences.Automatic, preferences.TimeZoneSetting);
        Assert.True(preferences.HasStoredValues);
        // Saving valid values returns true, and the zone then resolves to the saved id.
        Assert.True(await preferences.SaveAsync("en", "light", "Europe/Berlin"));
        Assert.Equal("Europe/Berlin", preferences.TimeZone.Id);
    }

    [Fact]
    public async Task Update_prompts_only_for_a_newer_release_not_dismissed()
    {
        await using var host = new AppHost();
        var newer = new AppRelease("99.0.0", 1, "http://api.test/download/Fentevex-99.msix");
        // The fake network answers the version endpoint with a release far above the app's own
        // version.
        host.Network.Json("api/version", new VersionResponse(null, null, newer));
        var monitor = host.Services.GetRequiredService<UpdateMonitor>();
        await monitor.CheckAsync();
        Assert.True(monitor.ShouldPrompt);
        // Install hands the release to the platform, which records it.
        await monitor.InstallAsync();
        Assert.Equal(newer, Assert.Single(host.Platform.Installed));

        // Dismissing stops the prompt for this release.
        monitor.Dismiss();
        Assert.False(monitor.ShouldPrompt);

        // A release older than the app leaves nothing available.
        host.Network.Json("api/version", new VersionResponse(null, null, newer with { Version = "0.0.1" }));
        await monitor.CheckAsync();
        Assert.Null(monitor.Available);

        // A failed check keeps what the last one found.
        host.Network.Answers.Remove("api/version");
        // With the answer removed, the fake network throws as offline, and Available stays as the
        // previous check left it.
        await monitor.CheckAsync();
        Assert.Null(monitor.Available);
    }
}

public class ErrorReporterTests
{
    /// <summary>
    /// Returns the host with its reporter, which is expected to be on by default; the caller
    /// disposes the host.
    /// </summary>
    private static async Task<(AppHost Host, ErrorReporter Reporter)> Reporter()
    {
        var host = new AppHost();
        var reporter = host.Services.GetRequiredService<ErrorReporter>();
        Assert.True(await reporter.IsEnabledAsync());
        return (host, reporter);
    }

    /// <summary>
    /// Sets a bodiless reply of the given status for the report endpoint.
    /// </summary>
    private static void Answer(AppHost host, HttpStatusCode status) =>
        host.Network.Answers[ErrorReporter.Endpoint] = _ => new HttpResponseMessage(status);

    /// <summary>
    /// Parses each recorded body sent to the report endpoint back into a request.
    /// </summary>
    private static List<ClientLogRequest> Sent(AppHost host) =>
        host.Network.Requests.Where(r => r.Path == ErrorReporter.Endpoint)
            .Select(r => JsonSerializer.Deserialize<ClientLogRequest>(r.Body!, FentevexJson.CreateOptions())!)
            .ToList();

    [Fact]
    public async Task Repeats_merge_and_a_delivered_batch_leaves_the_queue()
    {
        var (host, reporter) = await Reporter();
        await using var _ = host;
        Answer(host, HttpStatusCode.Accepted);
        reporter.Report(ClientLogLevel.Error, "Fentevex.Sync", "failed");
        // The same error twice is merged, so the batch holds two entries, not three.
        reporter.Report(ClientLogLevel.Error, "Fentevex.Sync", "failed");
        reporter.Report(ClientLogLevel.Warning, "Fentevex.Store", "slow");
        Assert.True(await reporter.FlushAsync());
        var request = Assert.Single(Sent(host));
        Assert.Equal(["failed", "slow"], request.Entries.Select(e => e.Message));
        Assert.Equal("Test", request.Client.Platform);
        // The installation id sent is 12 characters long.
        Assert.True(request.Client.InstallationId.Length == 12);
        Assert.Equal("X-Requested-With", host.Network.Requests[0].Message.Headers.Single(h => h.Key == "X-Requested-With").Key);

        // The delivered batch has left the queue, so a second flush sends nothing and still
        // reports success.
        Assert.True(await reporter.FlushAsync());
        Assert.Single(Sent(host));
    }

    [Fact]
    public async Task Server_errors_keep_the_batch_and_gone_stops_reporting()
    {
        var (host, reporter) = await Reporter();
        await using var _ = host;
        reporter.Report(ClientLogLevel.Error, "Fentevex.Sync", "failed");
        // With no answer set, the send fails as offline and the batch is kept.
        Assert.False(await reporter.FlushAsync());
        Answer(host, HttpStatusCode.ServiceUnavailable);
        Assert.False(await reporter.FlushAsync());
        Answer(host, HttpStatusCode.Gone);
        // Gone counts as done and turns reporting off, so the later report is never sent: the
        // three requests are the offline, 503 and 410 attempts.
        Assert.True(await reporter.FlushAsync());
        reporter.Report(ClientLogLevel.Error, "Fentevex.Other", "after");
        Answer(host, HttpStatusCode.Accepted);
        Assert.True(await reporter.FlushAsync());
        Assert.Equal(3, Sent(host).Count);
    }

    [Fact]
    public async Task Turned_off_reporting_sends_nothing()
    {
        var (host, reporter) = await Reporter();
        await using var _ = host;
        Answer(host, HttpStatusCode.Accepted);
        // Turning reporting off is stored as "off" under EnabledKey; a flush then succeeds without
        // any request.
        await reporter.SetEnabledAsync(false);
        reporter.Report(ClientLogLevel.Error, "Fentevex.Sync", "failed");
        Assert.True(await reporter.FlushAsync());
        Assert.Empty(Sent(host));
        Assert.Equal("off", host.Storage.Values[ErrorReporter.EnabledKey]);
    }

    [Fact]
    public async Task Logged_warnings_of_the_app_are_reported()
    {
        var (host, reporter) = await Reporter();
        await using var _ = host;
        Answer(host, HttpStatusCode.Accepted);
        // The provider is taken from the registered logger providers; only the app's own category
        // gets through, not the framework's.
        var provider = host.Services.GetServices<Microsoft.Extensions.Logging.ILoggerProvider>().OfType<ErrorReportingLoggerProvider>().Single();
        Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(provider.CreateLogger("Fentevex.Shared.Layout.MainLayout"), "from the app");
        Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(provider.CreateLogger("Microsoft.AspNetCore.Components"), "from the framework");
        Assert.True(await reporter.FlushAsync());
        Assert.Equal("from the app", Assert.Single(Assert.Single(Sent(host)).Entries).Message);
    }
}
