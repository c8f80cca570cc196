using System.Net;
using Fentevex.Core.Contracts;
using Fentevex.Services;
using Fentevex.Shared;
using Fentevex.Shared.Services;
using MauiDevice;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;

namespace Fentevex.Tests.App;

/// <summary>The app on the device stand-in, with its data in one folder for the test run.</summary>
internal static class Device
{
    /// <summary>
    /// Lazy runs MachineDevice.Install only on the first Install call in the process, so every test
    /// gets the same folder; the process id in the name keeps separate test processes from sharing
    /// one.
    /// </summary>
    private static readonly Lazy<string> Folder = new(() =>
    {
        var folder = Path.Combine(Path.GetTempPath(), "fentevex-tests-" + Environment.ProcessId);
        MachineDevice.Install(folder);
        return folder;
    });

    /// <summary>
    /// Tests call this before building the app or touching a store, even when they don't use the
    /// path it returns.
    /// </summary>
    public static string Install() => Folder.Value;
}

/// <summary>Answers every request with the status given and keeps what it was sent.</summary>
internal sealed class Answering(HttpStatusCode status = HttpStatusCode.OK, byte[]? body = null) : HttpMessageHandler
{
    /// <summary>
    /// Requests in arrival order; one instance can sit under several clients, and tests index this
    /// list by the order of their calls.
    /// </summary>
    public List<HttpRequestMessage> Sent { get; } = [];

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Sent.Add(request);
        // A null body becomes empty content, so every response carries a Content object a caller
        // can read.
        return Task.FromResult(new HttpResponseMessage(status) { Content = new ByteArrayContent(body ?? []) });
    }
}

public class StartTests
{
    [Fact]
    public void The_app_starts_with_its_window_showing_the_routes()
    {
        Device.Install();
        var app = MauiProgram.CreateMauiApp();
        // The window is created by hand, with an activation state made from the app's own
        // services; the cast holds only while CreateWindow returns a Controls Window.
        var window = (Window)app.Services.GetRequiredService<IApplication>().CreateWindow(new ActivationState(new MauiContext(app.Services)));
        var page = Assert.IsType<MainPage>(window.Page);
        var webView = Assert.IsType<BlazorWebView>(page.Content);
        Assert.Equal("wwwroot/index.html", webView.HostPage);
        var root = Assert.Single(webView.RootComponents);
        Assert.Equal("#app", root.Selector);
        Assert.Equal(typeof(Routes), root.ComponentType);

        // Each type is resolved in a scope; GetRequiredService throws when a type is not
        // registered, so the loop fails on the first one missing.
        using var scope = app.Services.CreateScope();
        foreach (var service in new[] { typeof(DataStore), typeof(SyncService), typeof(FentevexSession), typeof(AppPreferences),
                     typeof(IAccountService), typeof(FentevexApiClient), typeof(IFileSaver), typeof(IShareService), typeof(IPushService),
                     typeof(IPlatformInfo), typeof(UpdateMonitor), typeof(Microsoft.AspNetCore.Components.NavigationManager),
                     typeof(Microsoft.Extensions.Localization.IStringLocalizer<Fentevex.Shared.Localization.AppStrings>) })
        {
            Assert.NotNull(scope.ServiceProvider.GetRequiredService(service));
        }
    }
}

public class PlatformServiceTests
{
    [Fact]
    public async Task Local_store_keeps_each_key_in_the_app_folder()
    {
        var folder = Device.Install();
        var store = new FileLocalStore();
        // A fresh Guid keeps this key apart from other runs on the shared folder; its slash is
        // checked below to become an underscore in the file name.
        var key = "fentevex.data/" + Guid.NewGuid();
        Assert.Null(await store.ReadAsync(key));
        await store.WriteAsync(key, "one");
        // The second write to the same key replaces the first rather than adding to it.
        await store.WriteAsync(key, "two");
        Assert.Equal("two", await store.ReadAsync(key));
        Assert.True(File.Exists(Path.Combine(folder, key.Replace('/', '_') + ".json")));
        await store.DeleteAsync(key);
        Assert.Null(await store.ReadAsync(key));
    }

    [Fact]
    public async Task Error_reports_are_taken_once_and_preferences_persist()
    {
        Device.Install();
        var reports = new FileErrorReportStore();
        var entry = new ClientLogEntry(NodaTime.Instant.FromUtc(2026, 3, 5, 12, 0), ClientLogLevel.Critical, "Crash", "boom");
        reports.Save([entry]);
        // TakeAll hands back what was saved and empties the store, so the next call finds nothing.
        Assert.Equal(entry, Assert.Single(reports.TakeAll()));
        Assert.Empty(reports.TakeAll());

        var preferences = new MauiPreferenceStorage();
        var key = "test." + Guid.NewGuid();
        Assert.Null(await preferences.GetAsync(key));
        await preferences.SetAsync(key, "dark");
        Assert.Equal("dark", await preferences.GetAsync(key));
        // Reading the key back through Preferences.Default shows that MauiPreferenceStorage writes
        // to MAUI's preferences.
        Assert.Equal("dark", Preferences.Default.Get<string?>(key, null));
    }

    /// <summary>
    /// Gives the same token on every call; null stands for having no token.
    /// </summary>
    private sealed class Tokens(string? token) : IAccessTokenProvider
    {
        public Task<string?> GetAccessTokenAsync(CancellationToken ct) => Task.FromResult(token);
    }

    [Fact]
    public async Task Handlers_mark_requests()
    {
        var inner = new Answering();
        // All three clients share one inner handler, so Sent holds their requests at indexes 0, 1
        // and 2 in call order.
        using var bearer = new HttpClient(new BearerTokenHandler(new Tokens("t0k"), inner));
        await bearer.GetAsync("http://api.test/api/v1/profile");
        Assert.Equal("Bearer t0k", inner.Sent[0].Headers.Authorization!.ToString());

        using var anonymous = new HttpClient(new BearerTokenHandler(new Tokens(null), inner));
        await anonymous.GetAsync("http://api.test/api/version");
        // With a null token the handler sends no Authorization header at all.
        Assert.Null(inner.Sent[1].Headers.Authorization);

        using var cookies = new HttpClient(new AntiForgeryHeaderHandler(inner));
        await cookies.PostAsync("http://api.test/api/v1/sync", null);
        // Single checks that the header is added once, with the one value.
        Assert.Equal("Fentevex", Assert.Single(inner.Sent[2].Headers.GetValues("X-Requested-With")));
    }

    [Fact]
    public async Task Updater_takes_the_windows_release_and_installs_its_download()
    {
        var folder = Device.Install();
        var builder = Microsoft.AspNetCore.Builder.WebApplication.CreateSlimBuilder();
        // Port 0 lets the system pick a free port; after StartAsync, server.Urls holds the address
        // actually bound.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        await using var server = builder.Build();
        Microsoft.AspNetCore.Builder.EndpointRouteBuilderExtensions.MapGet(server, "/download/Fentevex-2.0.0.msix", () => "package");
        await server.StartAsync();
        var address = server.Urls.Single();

        var updater = new MauiAppUpdater();
        var release = new AppRelease("2.0.0", 7, address + "/download/Fentevex-2.0.0.msix");
        Assert.Equal(UpdateMode.Installer, updater.Mode);
        // Of the three releases the response carries, the updater in installer mode picks the
        // third, though the first has the higher version; when the third is null it picks none.
        Assert.Equal(release, updater.SelectRelease(new VersionResponse(new AppRelease("9.0.0", 1), null, release)));
        Assert.Null(updater.SelectRelease(new VersionResponse(new AppRelease("9.0.0", 1), null, null)));

        // The download lands in the cache folder under the device folder, named after the URL's
        // last segment.
        await updater.InstallAsync(release);
        Assert.Equal("package", File.ReadAllText(Path.Combine(folder, "cache", "Fentevex-2.0.0.msix")));
        // The unmapped path answers 404, and InstallAsync lets that end as an
        // HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => updater.InstallAsync(release with { DownloadUrl = address + "/download/missing.msix" }));
    }
}
