namespace Fentevex.Core.Contracts;

/// <summary>What to do after the OIDC sign-out: where the SPA navigates.</summary>
public sealed record LogoutResponse(string RedirectUrl);
