namespace Fentevex.Core.Contracts;

/// <summary>
/// Who the authenticated member is (GET /api/me).
/// IsAuthenticated tells the Web client whether to open the Blazor WebAssembly app or the sign-in page.
/// </summary>
/// <param name="DemoAvailable">True if the web-client would enter the demo with DemoLogin — the bare-server start page offers the demo entrance exactly then.</param>
public sealed record MeResponse(
    bool IsAuthenticated,
    string Name,
    string Email,
    string? Id = null,
    bool IsDemo = false,
    bool DemoAvailable = false);
