namespace Fentevex.Shared.Services;

/// <summary>
/// The app's view of who is signed in. Null fields mean "not signed in", and drive whether the
/// app chrome shows account links or Sign in / Join buttons.
/// </summary>
/// <param name="Id">The server user id (a Guid string); null when signed out. Scopes the local cache.</param>
public sealed record AccountState(bool IsAuthenticated, string? Name, string? Email, string? Id = null,
                                  bool IsDemo = false, bool DemoAvailable = false)
{
    /// <summary>
    /// Signed-out default: no id, no demo, and every name and email field null.
    /// </summary>
    public static readonly AccountState Anonymous = new(false, null, null);
}
