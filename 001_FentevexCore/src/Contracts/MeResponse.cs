namespace Fentevex.Core.Contracts;

/// <summary>
/// Who the authenticated member is (types-and-storage.md §3.*, GET /api/me).
/// IsAuthenticated tells the Web client whether to open the Blazor WebAssembly app or the sign-in page.
/// </summary>
public sealed record MeResponse(
    bool IsAuthenticated,
    string Name,
    string Email,
    string? Id = null,
    bool IsDemo = false,
    /// <summary>True if the web-client would enter the demo with DemoLogin (demo-mode.md §2) — the bare-server start page offers the demo entrance exactly then.</summary>
    bool DemoAvailable = false);
