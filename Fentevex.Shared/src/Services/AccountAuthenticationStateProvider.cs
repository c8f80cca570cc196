/*
 * Turns the account service's current state into a Blazor AuthenticationState, and pushes a fresh
 * one to the framework whenever that service raises Changed. Both the framework's request and each
 * change notification re-read the state through BuildStateAsync, so nothing is cached between
 * calls.
 */
using Microsoft.AspNetCore.Components.Authorization;
using System.Security.Claims;

namespace Fentevex.Shared.Services;

/// <summary>
/// Exposes the app's account to Blazor's authentication plumbing, so components gate on
/// standard <c>[Authorize]</c>, <c>&lt;AuthorizeView&gt;</c> and <c>AuthenticationState</c>
/// rather than on bespoke account flags.
/// </summary>
public sealed class AccountAuthenticationStateProvider : AuthenticationStateProvider, IDisposable
{
    private readonly IAccountService accounts;

    public AccountAuthenticationStateProvider(IAccountService accounts)
    {
        this.accounts = accounts;
        accounts.Changed += Refresh;
    }

    public override Task<AuthenticationState> GetAuthenticationStateAsync() => BuildStateAsync();

    /// <summary>
    /// Unsubscribing stops the account service from calling Refresh on this provider after
    /// disposal.
    /// </summary>
    public void Dispose() => accounts.Changed -= Refresh;

    private void Refresh() => NotifyAuthenticationStateChanged(BuildStateAsync());

    private async Task<AuthenticationState> BuildStateAsync()
    {
        AccountState state = await accounts.GetStateAsync();
        if (!state.IsAuthenticated)
            return new AuthenticationState(new ClaimsPrincipal(new ClaimsIdentity()));

        List<Claim> claims = [];
        if (state.Name is { } name)
            claims.Add(new Claim(ClaimTypes.Name, name));
        if (state.Email is { } email)
            claims.Add(new Claim(ClaimTypes.Email, email));

        // Passing an authentication type makes the identity report IsAuthenticated as true, even
        // when neither a Name nor an Email claim was added; the parameterless identity above stays
        // unauthenticated.
        return new AuthenticationState(new ClaimsPrincipal(new ClaimsIdentity(claims, "Fentevex")));
    }
}
