using System.Net.Http.Json;
using System.Security.Claims;
using Fentevex.Core.Contracts;

namespace Fentevex.Shared.Services;

/// <summary>
///     The signed-in user.  Anonymous until someone has actually logged in – guessing an
///     identity from stored preferences is how a shared computer's settings end up attributed
///     to the wrong person.
/// </summary>
public interface IAccountService
{
    /// <summary>
    /// Raised when the signed-in state changes, so views can ask GetStateAsync again.
    /// </summary>
    event Action? Changed;

    /// <summary>
    ///     Reads who is signed in.  Always asks the server rather than trusting a cached
    ///     answer – a stale "signed in" would show controls the server then refuses.
    /// </summary>
    Task<AccountState> GetStateAsync(CancellationToken ct = default);

    /// <summary>
    ///     Sends the browser to the identity provider.  Returns once the navigation has been
    ///     requested; the page leaves.
    /// </summary>
    Task LoginAsync(string? returnUrl = null);

    /// <summary>
    /// Ends the session; the state seen afterwards is anonymous.
    /// </summary>
    Task LogoutAsync();
}
