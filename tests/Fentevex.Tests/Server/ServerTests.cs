/*
 * Runs the app's client classes against the in-process test server: each Device joins an HTTP
 * client with cookies and the anti-forgery header, the API client, the developer login, a
 * memory-backed DataStore and a SyncService. The fixture shares one server across every test in
 * the class, so tests that count rows delete the developer account first. The tests cover sign-in,
 * the header check, sync between two devices, refusal of an older edit, validation errors,
 * exports, profile and devices, and error reports with feedback.
 */
using System.Net;
using System.Text.Json;
using Fentevex.Core.Contracts;
using Fentevex.Core.Metering;
using Fentevex.Services;
using Fentevex.Shared.Diagnostics;
using Fentevex.Shared.Services;
using Fentevex.Tests.Core;
using Fentevex.Tests.Shared;
using FentevexServer;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.Mvc.Testing.Handlers;
using Microsoft.Extensions.DependencyInjection;
using MiniExcelLibs;
using NodaTime;
using NodaTime.Testing;

namespace Fentevex.Tests.Server;

/// <summary>The app's own client code against the server stand-in, joined as MauiProgram joins it.</summary>
public sealed class ServerTests : IClassFixture<WebApplicationFactory<Program>>
{
    /// <summary>
    /// One server for the whole class, created by the fixture; its accounts persist from test to
    /// test.
    /// </summary>
    private readonly WebApplicationFactory<Program> server;

    public ServerTests(WebApplicationFactory<Program> server) => this.server = server;

    /// <summary>One signed-in device: a cookie session under the anti-forgery header, and its store.</summary>
    private sealed class Device
    {
        public Device(WebApplicationFactory<Program> server, FakeClock clock)
        {
            // The anti-forgery handler adds the header on the outside, the cookie handler keeps
            // this device's session cookie, and the innermost handler reaches the test server
            // without a network.
            Http = new HttpClient(new AntiForgeryHeaderHandler(new CookieContainerHandler { InnerHandler = server.Server.CreateHandler() }))
            {
                BaseAddress = server.Server.BaseAddress,
            };
            Api = new FentevexApiClient(Http);
            Accounts = new DevLoginAccountService(Http, Api);
            // Each device has its own memory storage, so two devices share nothing but the server
            // account.
            Store = new DataStore(new MemoryStorage(), clock);
            Sync = new SyncService(Store, Api);
        }

        public HttpClient Http { get; }
        public FentevexApiClient Api { get; }
        public DevLoginAccountService Accounts { get; }
        public DataStore Store { get; }
        public SyncService Sync { get; }

        /// <summary>
        /// Login must come before Load: the store opens under the id from the signed-in state.
        /// </summary>
        public async Task<Device> SignedInAsync()
        {
            await Accounts.LoginAsync();
            await Store.LoadAsync((await Accounts.GetStateAsync()).Id!);
            return this;
        }
    }

    /// <summary>
    /// Created once per test, since xUnit builds a new class instance for each test; tests advance
    /// it to order their edits.
    /// </summary>
    private readonly FakeClock clock = new(SystemClock.Instance.GetCurrentInstant());

    [Fact]
    public async Task Developer_signs_in_and_out()
    {
        var device = new Device(server, clock);
        Assert.False((await device.Accounts.GetStateAsync()).IsAuthenticated);
        await device.Accounts.LoginAsync();
        var state = await device.Accounts.GetStateAsync();
        Assert.True(state.IsAuthenticated);
        Assert.Equal(Accounts.DeveloperId, state.Id);
        await device.Accounts.LogoutAsync();
        Assert.False((await device.Accounts.GetStateAsync()).IsAuthenticated);
        // After logout the session no longer authenticates, so the API call fails with
        // ApiException.
        await Assert.ThrowsAsync<ApiException>(() => device.Api.GetProfileAsync());
    }

    [Fact]
    public async Task Unsafe_requests_without_the_app_header_are_refused()
    {
        // The factory's plain client sends no anti-forgery header, so a state-changing POST gets
        // 400.
        var client = server.CreateClient();
        var response = await client.PostAsync("api/auth/logout", null);
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
    }

    [Fact]
    public async Task Sync_lands_local_changes_and_brings_another_device_s_back()
    {
        // Removes rows left by earlier tests on the shared server, so the counts below start from
        // nothing.
        server.Services.GetRequiredService<Accounts>().Delete(Accounts.DeveloperId);
        var phone = await new Device(server, clock).SignedInAsync();
        var laptop = await new Device(server, clock).SignedInAsync();

        var category = Make.Category(name: "Walks");
        await phone.Store.SaveCategoryAsync(category);
        await phone.Store.SaveEntryAsync(Make.Entry(category, new LocalDateTime(2026, 3, 5, 8, 0), 3));
        // A successful sync returns true and leaves nothing pending.
        Assert.True(await phone.Sync.SyncNowAsync());
        Assert.Equal(0, phone.Store.PendingCount);

        Assert.True(await laptop.Sync.SyncNowAsync());
        Assert.Equal("Walks", Assert.Single(laptop.Store.Categories).Name);
        var entry = Assert.Single(laptop.Store.EntriesOf(category.Id));
        // The clock moves a minute so the laptop's edit carries a later ModifiedAt than the
        // phone's copy; the next test shows the server keeping the newer of two rows.
        clock.Advance(Duration.FromMinutes(1));
        await laptop.Store.SaveEntryAsync(entry with { Comment = "from the laptop" });
        await laptop.Store.SaveEntryAsync(Make.Entry(category, new LocalDateTime(2026, 3, 6, 8, 0), 4));
        Assert.True(await laptop.Sync.SyncNowAsync());

        Assert.True(await phone.Sync.SyncNowAsync());
        // The phone now holds the edited entry and the laptop's new one: two entries.
        Assert.Equal(2, phone.Store.EntriesOf(category.Id).Count);
        Assert.Equal("from the laptop", phone.Store.Entry(entry.Id)!.Comment);

        // The phone deletes the category: its entries go with it on the laptop too.
        await phone.Store.DeleteCategoryAsync(category.Id);
        Assert.True(await phone.Sync.SyncNowAsync());
        Assert.True(await laptop.Sync.SyncNowAsync());
        Assert.Empty(laptop.Store.Categories);
        Assert.Empty(laptop.Store.AllEntries);
    }

    [Fact]
    public async Task An_older_edit_is_refused_and_the_server_s_row_comes_back()
    {
        server.Services.GetRequiredService<Accounts>().Delete(Accounts.DeveloperId);
        var phone = await new Device(server, clock).SignedInAsync();
        var category = Make.Category(name: "Walks");
        var newer = category with { Name = "Newer", ModifiedAt = category.ModifiedAt.Plus(Duration.FromHours(1)) };
        // Sends the newer copy straight through the API with cursor 0, without going through the
        // store.
        await phone.Api.SyncAsync(new SyncRequest(0, [newer], []));

        // The older copy of the same id is refused: its id comes back in Rejected and the server's
        // newer row comes back in Categories.
        var answer = (await phone.Api.SyncAsync(new SyncRequest(0, [category], [])))!;
        Assert.Equal([category.Id], answer.Rejected);
        Assert.Equal("Newer", Assert.Single(answer.Categories).Name);
        // Applying the answer for what was sent replaces the local row with the server's.
        await phone.Store.ApplySyncAsync([category], [], answer);
        Assert.Equal("Newer", phone.Store.Category(category.Id)!.Name);
    }

    [Fact]
    public async Task A_refused_category_comes_back_with_its_field_errors()
    {
        var phone = await new Device(server, clock).SignedInAsync();
        var category = Make.Category(name: " ") with { Color = "pink" };
        // A blank name and an unknown color make the server reject the whole sync with 400, a
        // validation code, a trace id, and errors keyed by the category's id and property.
        var refused = await Assert.ThrowsAsync<ApiException>(() => phone.Api.SyncAsync(new SyncRequest(0, [category], [])));
        Assert.Equal(HttpStatusCode.BadRequest, refused.Status);
        Assert.Equal("validation_failed", refused.Code);
        Assert.NotNull(refused.TraceId);
        Assert.Equal(["required"], refused.Errors[$"Categories[{category.Id}].Name"]);
        Assert.Equal(["invalid_color"], refused.Errors[$"Categories[{category.Id}].Color"]);

        await phone.Store.SaveCategoryAsync(category);
        // Through SyncService the same refusal makes the sync return false and sets its state to
        // Error.
        Assert.False(await phone.Sync.SyncNowAsync());
        Assert.Equal(SyncState.Error, phone.Sync.State);
    }

    [Fact]
    public async Task Workbook_and_account_export_come_from_the_server_s_rows()
    {
        server.Services.GetRequiredService<Accounts>().Delete(Accounts.DeveloperId);
        var phone = await new Device(server, clock).SignedInAsync();
        var category = Make.Category(Make.Field(name: "Distance") with { Unit = "km" }, name: "Rowing");
        await phone.Store.SaveCategoryAsync(category);
        await phone.Store.SaveEntryAsync(Make.Entry(category, new LocalDateTime(2026, 3, 5, 18, 30), 4.5m) with { Comment = "calm" });
        await phone.Sync.SyncNowAsync();

        var workbook = await phone.Api.ExportExcelAsync(category.Id);
        // MiniExcel reads the workbook with its first row as headers; the value column is named
        // from the field's name and unit.
        var row = Assert.Single(new MemoryStream(workbook).Query(useHeaderRow: true).Cast<IDictionary<string, object>>());
        Assert.Equal(4.5, Convert.ToDouble(row["Distance (km)"]));
        Assert.Equal("calm", row["Comment"]);
        // An unknown category id fails with HttpRequestException rather than ApiException.
        await Assert.ThrowsAsync<HttpRequestException>(() => phone.Api.ExportExcelAsync(Guid.NewGuid()));

        var export = JsonSerializer.Deserialize<AccountExport>(await phone.Api.ExportAccountAsync(), FentevexJson.CreateOptions())!;
        Assert.Equal("Rowing", Assert.Single(export.Categories).Name);
        Assert.Single(export.Entries);

        // After the account is deleted, the export for the same session still answers, but with no
        // categories.
        await phone.Api.DeleteAccountAsync();
        export = JsonSerializer.Deserialize<AccountExport>(await phone.Api.ExportAccountAsync(), FentevexJson.CreateOptions())!;
        Assert.Empty(export.Categories);
    }

    [Fact]
    public async Task Profile_and_devices_are_checked_and_kept()
    {
        var phone = await new Device(server, clock).SignedInAsync();
        var saved = await phone.Api.UpdateProfileAsync(new ProfileRequest("Europe/Berlin", "de", "dark", false, true));
        // The profile the update returns is the one a read returns.
        Assert.Equal(saved, await phone.Api.GetProfileAsync());
        var refused = await Assert.ThrowsAsync<ApiException>(() => phone.Api.UpdateProfileAsync(new ProfileRequest("Mars/Base", null, null, false, false)));
        Assert.Equal(["unknown_time_zone"], refused.Errors["TimeZoneId"]);

        var device = (await phone.Api.RegisterDeviceAsync(new DeviceRequest(DevicePlatform.Android, "Phone", "token-1", null)))!;
        Assert.Contains(device, (await phone.Api.GetDevicesAsync())!);
        // An Android device without a token is refused with required on Token.
        var badDevice = await Assert.ThrowsAsync<ApiException>(() => phone.Api.RegisterDeviceAsync(new DeviceRequest(DevicePlatform.Android, null, null, null)));
        Assert.Equal(["required"], badDevice.Errors["Token"]);
        await phone.Api.DeleteDeviceAsync(device.Id);
        Assert.DoesNotContain(device, (await phone.Api.GetDevicesAsync())!);
        // The test server's push config is expected to have no web push public key.
        Assert.Null((await phone.Api.GetPushConfigAsync())!.WebPushPublicKey);
    }

    [Fact]
    public async Task Error_reporter_delivers_a_batch_and_feedback_is_kept()
    {
        // AppHost is used only for its service provider, which the reporter takes.
        await using var host = new AppHost();
        var reporter = new ErrorReporter(server.CreateClient(), () => new ClientDescription("Windows"), clock, new NoErrorReportStore(), host.Services);
        reporter.Report(ClientLogLevel.Error, "Fentevex.Sync", "failed");
        Assert.True(await reporter.FlushAsync());
        // The server keeps received client logs on Accounts; the last one is this report.
        var (client, entry) = server.Services.GetRequiredService<Accounts>().ClientLogs.Last();
        Assert.Equal("Windows", client.Platform);
        Assert.Equal("failed", entry.Message);

        var phone = await new Device(server, clock).SignedInAsync();
        await phone.Api.SendFeedbackAsync(new FeedbackRequest(FeedbackKind.Idea, "More charts", "1.0.0", "Windows", false));
        // Blank feedback is refused with required on Message, so only one feedback item is stored.
        var empty = await Assert.ThrowsAsync<ApiException>(() => phone.Api.SendFeedbackAsync(new FeedbackRequest(FeedbackKind.Idea, " ", null, null, false)));
        Assert.Equal(["required"], empty.Errors["Message"]);
        Assert.Equal("More charts", Assert.Single(server.Services.GetRequiredService<Accounts>().Of(Accounts.DeveloperId).Feedback).Message);
    }
}
