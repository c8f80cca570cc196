/*
 * Sets up a bUnit context that registers the shared UI services and then swaps the platform
 * services for in-memory doubles: a fake clock, one dictionary serving as both preference and
 * local storage, a signed-in account, a fake network and a fake platform. Tests drive the screens
 * through Open and inspect the doubles afterwards. The fake network answers only the paths a test
 * has set and throws for the rest, which the app sees as being offline.
 */
using System.Net;
using Bunit;
using Fentevex.Core.Contracts;
using Fentevex.Shared.Diagnostics;
using Fentevex.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Localization;
using NodaTime;
using NodaTime.Testing;

namespace Fentevex.Tests.Shared;

/// <summary>
/// The shared screens with their services registered as a host registers them, and doubles for the
/// platform: storage in memory, a signed-in account, and a network that answers what a test sets.
/// </summary>
internal sealed class AppHost : BunitContext
{
    /// <summary>A Thursday noon in UTC, the zone the preferences are set to.</summary>
    public static readonly Instant Start = Instant.FromUtc(2026, 3, 5, 12, 0);

    /// <summary>
    /// Tests advance this clock; every service that resolves IClock gets this instance.
    /// </summary>
    public FakeClock Clock { get; } = new(Start);

    public MemoryStorage Storage { get; } = new();

    public FakeAccounts Accounts { get; } = new();

    public FakeNetwork Network { get; } = new();

    public FakePlatform Platform { get; } = new();

    public AppHost()
    {
        // Loose mode lets JS interop calls that no test has set up return defaults instead of
        // failing.
        JSInterop.Mode = JSRuntimeMode.Loose;
        // Set before any service reads preferences, so the app's time zone is UTC.
        Storage.Values["fentevex.timezone"] = "UTC";

        Services.AddFentevexUi();
        // Registered after AddFentevexUi, so these singletons are what GetRequiredService returns,
        // being the last registration for each type.
        Services.AddSingleton<IClock>(Clock);
        Services.AddSingleton<IPreferenceStorage>(Storage);
        Services.AddSingleton<ILocalStore>(Storage);
        Services.AddSingleton<IAccountService>(Accounts);
        Services.AddSingleton<IFileSaver>(Platform);
        Services.AddSingleton<IShareService>(Platform);
        Services.AddSingleton<IPlatformInfo>(Platform);
        Services.AddSingleton<IPushService>(Platform);
        Services.AddSingleton<IAppUpdater>(Platform);
        Services.AddErrorReporting(new Uri("http://api.test/"), () => new ClientDescription("Test"));
        // Registered after AddErrorReporting, so the resolved reporter posts through the fake
        // network and keeps no stored reports.
        Services.AddSingleton(sp => new ErrorReporter(Network.Client(), () => new ClientDescription("Test"),
            sp.GetRequiredService<IClock>(), new NoErrorReportStore(), sp));
        Services.AddSingleton(new FentevexApiClient(Network.Client()));
        Services.AddSingleton(new ReleaseClient(Network.Client()));
        // The real authorization in place of bUnit's placeholders.
        Services.RemoveAll<Microsoft.AspNetCore.Authorization.IAuthorizationService>();
        Services.RemoveAll<Microsoft.AspNetCore.Authorization.IAuthorizationPolicyProvider>();
        Services.RemoveAll<AuthenticationStateProvider>();
        // One singleton, reachable both as itself and as AuthenticationStateProvider, so both see
        // the same sign-in state.
        Services.AddSingleton<AccountAuthenticationStateProvider>();
        Services.AddSingleton<AuthenticationStateProvider>(sp => sp.GetRequiredService<AccountAuthenticationStateProvider>());
        Services.AddAuthorizationCore();
        Services.AddCascadingAuthenticationState();
    }

    /// <summary>
    /// Resolved on each access; as a registered service it is the same store the screens use.
    /// </summary>
    public DataStore Store => Services.GetRequiredService<DataStore>();

    /// <summary>A text as the app shows it in the current language.</summary>
    public string Text(string key) => Services.GetRequiredService<IStringLocalizer<Fentevex.Shared.Localization.AppStrings>>()[key].Value;

    /// <summary>The app at an address, as the root component shows it once the data has loaded.</summary>
    public IRenderedComponent<Fentevex.Shared.Routes> Open(string address)
    {
        // Renders first so the router is listening, navigates, then waits until the store has
        // loaded before handing back.
        var app = Render<Fentevex.Shared.Routes>();
        Services.GetRequiredService<NavigationManager>().NavigateTo(address);
        app.WaitForAssertion(() => Assert.True(Store.IsLoaded));
        return app;
    }
}

internal sealed class MemoryStorage : IPreferenceStorage, ILocalStore
{
    /// <summary>
    /// One dictionary backs both interfaces, so a preference and a local-store value under the same
    /// key overwrite each other.
    /// </summary>
    public Dictionary<string, string?> Values { get; } = [];

    /// <summary>
    /// A missing key yields null rather than throwing.
    /// </summary>
    public Task<string?> GetAsync(string key) => Task.FromResult(Values.GetValueOrDefault(key));

    public Task SetAsync(string key, string? value)
    {
        Values[key] = value;
        return Task.CompletedTask;
    }

    public Task<string?> ReadAsync(string key) => GetAsync(key);

    public Task WriteAsync(string key, string value) => SetAsync(key, value);

    /// <summary>
    /// Removing a missing key is not an error.
    /// </summary>
    public Task DeleteAsync(string key) => Task.FromResult(Values.Remove(key));
}

internal sealed class FakeAccounts : IAccountService
{
    /// <summary>
    /// Starts signed in, so screens load data without a login step.
    /// </summary>
    public AccountState State { get; set; } = new(true, "Ana Lopez", "ana@example.com", "account-1");

    public event Action? Changed;

    public Task<AccountState> GetStateAsync(CancellationToken ct = default) => Task.FromResult(State);

    /// <summary>
    /// Sign-in restores the default account and raises Changed so listeners read the state again.
    /// </summary>
    public Task LoginAsync(string? returnUrl = null)
    {
        State = new(true, "Ana Lopez", "ana@example.com", "account-1");
        Changed?.Invoke();
        return Task.CompletedTask;
    }

    public Task LogoutAsync()
    {
        State = AccountState.Anonymous;
        Changed?.Invoke();
        return Task.CompletedTask;
    }
}

/// <summary>The network: each request goes to the answer set for its path, or fails as offline.</summary>
internal sealed class FakeNetwork : HttpMessageHandler
{
    public Dictionary<string, Func<HttpRequestMessage, HttpResponseMessage>> Answers { get; } = [];

    /// <summary>Every request with its body as it was sent.</summary>
    public List<(HttpRequestMessage Message, string Path, string? Body)> Requests { get; } = [];

    /// <summary>
    /// disposeHandler false keeps this handler and its recorded requests alive when a client is
    /// disposed, so many clients can share it.
    /// </summary>
    public HttpClient Client() => new(this, disposeHandler: false) { BaseAddress = new Uri("http://api.test/") };

    /// <summary>
    /// Each request gets a fresh response from the factory, since a response body can be read only
    /// once; the body is serialized by its runtime type with the app's JSON options.
    /// </summary>
    public void Json(string path, object body, HttpStatusCode status = HttpStatusCode.OK) =>
        Answers[path] = _ => new HttpResponseMessage(status)
        {
            Content = System.Net.Http.Json.JsonContent.Create(body, body.GetType(), options: FentevexJson.CreateOptions()),
        };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Paths are kept without the leading slash, so answers are keyed like "api/version".
        var path = request.RequestUri!.AbsolutePath.TrimStart('/');
        var body = request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken);
        // The request is recorded before an answer is chosen, so requests that fail as offline are
        // counted too; the lock guards against concurrent sends.
        lock (Requests) Requests.Add((request, path, body));
        return Answers.TryGetValue(path, out var answer) ? answer(request) : throw new HttpRequestException("offline");
    }
}

internal sealed class FakePlatform : IFileSaver, IShareService, IPlatformInfo, IPushService, IAppUpdater
{
    /// <summary>
    /// Both SaveAsync overloads record here under the file name, whether the content is text or
    /// bytes.
    /// </summary>
    public List<(string Name, object Content)> Saved { get; } = [];

    public List<string> Shared { get; } = [];

    public List<AppRelease> Installed { get; } = [];

    public string Name => "Test";

    public bool NeedsNativeButton => false;

    public UpdateMode Mode => UpdateMode.Installer;

    public Task SaveAsync(string fileName, string contentType, string content)
    {
        Saved.Add((fileName, content));
        return Task.CompletedTask;
    }

    public Task SaveAsync(string fileName, string contentType, byte[] content)
    {
        Saved.Add((fileName, content));
        return Task.CompletedTask;
    }

    public Task<bool> ShareAsync(string title, string text)
    {
        Shared.Add(text);
        return Task.FromResult(true);
    }

    /// <summary>
    /// Push stays unsupported, so no test reaches a push subscription.
    /// </summary>
    public Task<PushState> GetStateAsync() => Task.FromResult(PushState.Unsupported);

    public Task<PushState> EnableAsync() => Task.FromResult(PushState.Unsupported);

    public Task BindEnableButtonAsync(ElementReference button, Func<PushState, string?, Task> onChanged) => Task.CompletedTask;

    /// <summary>
    /// Picks the Windows release from a version response.
    /// </summary>
    public AppRelease? SelectRelease(VersionResponse versions) => versions.Windows;

    public Task InstallAsync(AppRelease release)
    {
        Installed.Add(release);
        return Task.CompletedTask;
    }
}
