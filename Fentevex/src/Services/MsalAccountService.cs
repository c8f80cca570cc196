/*
 * Signs users in and out through MSAL and turns the cached account into account state and API
 * access tokens. One public client application is built lazily on first use, with its token cache
 * persisted to a file, and every method awaits that shared instance. Silent token acquisition
 * feeds both the state and the token lookups, while login, logout and loss of the sign-in raise
 * Changed so listeners can refresh.
 */
using Fentevex.Shared.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensions.Msal;

namespace Fentevex.Services;

public sealed class MsalAccountService : IAccountService, IAccessTokenProvider
{
    private static readonly string[] Scopes = [AppConfig.ApiScope];
    /// <summary>
    /// Lazy holds the creation task, so concurrent first callers await the same build instead of
    /// creating several applications and caches.
    /// </summary>
    private readonly Lazy<Task<IPublicClientApplication>> application = new(CreateApplicationAsync);

    public event Action? Changed;

    public async Task<AccountState> GetStateAsync(CancellationToken ct = default)
    {
        var (result, account) = await AcquireSilentAsync(ct);
        if (result is not null)
        {
            // The display name prefers the token's name claim and falls back to the username.
            return new AccountState(
                true,
                result.ClaimsPrincipal?.FindFirst("name")?.Value ?? result.Account.Username,
                result.Account.Username,
                result.UniqueId);
        }

        // An MSAL or HTTP failure that kept the account still reports the user as signed in, using
        // the cached username.
        return account is null
            ? AccountState.Anonymous
            : new AccountState(true, account.Username, account.Username, account.HomeAccountId?.ObjectId);
    }

    public async Task LoginAsync(string? returnUrl = null)
    {
        var app = await application.Value;
        await app.AcquireTokenInteractive(Scopes)
            .WithUseEmbeddedWebView(false)
            .ExecuteAsync();
        Changed?.Invoke();
    }

    public async Task LogoutAsync()
    {
        var app = await application.Value;
        foreach (var account in await app.GetAccountsAsync())
            await app.RemoveAsync(account);
        Changed?.Invoke();
    }

    public async Task<string?> GetAccessTokenAsync(CancellationToken ct)
    {
        var (result, account) = await AcquireSilentAsync(ct);
        // Both null means there is no account or interaction is now required, so listeners learn
        // the sign-in is gone; a transient failure returns null without raising Changed.
        if (result is null && account is null)
            Changed?.Invoke();
        return result?.AccessToken;
    }

    private async Task<(AuthenticationResult? Result, IAccount? Account)> AcquireSilentAsync(CancellationToken ct)
    {
        var app = await application.Value;
        // Only the first cached account is ever used.
        var account = (await app.GetAccountsAsync()).FirstOrDefault();
        if (account is null) return (null, null);
        try
        {
            return (await app.AcquireTokenSilent(Scopes, account).ExecuteAsync(ct), account);
        }
        catch (MsalUiRequiredException)
        {
            // Interaction required drops the account, so callers treat the user as signed out.
            return (null, null);
        }
        catch (Exception ex) when (ex is MsalException or HttpRequestException)
        {
            // MSAL and HTTP errors keep the account, letting state still report a sign-in while no
            // token is returned.
            return (null, account);
        }
    }

    private static async Task<IPublicClientApplication> CreateApplicationAsync()
    {
        var app = PublicClientApplicationBuilder.Create(AppConfig.ClientId)
            .WithAuthority(AppConfig.EntraInstance, true)
            .WithRedirectUri($"{AppConfig.RedirectScheme}://auth")
            .Build();

        // Registering the file-backed cache below keeps accounts and tokens across restarts.
        var props = new StorageCreationPropertiesBuilder("fentevex.msal.cache", FileSystem.AppDataDirectory).Build();
        var helper = await MsalCacheHelper.CreateAsync(props);
        helper.RegisterCache(app.UserTokenCache);
        return app;
    }
}
