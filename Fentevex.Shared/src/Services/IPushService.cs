namespace Fentevex.Shared.Services;

/// <summary>
///     Browser push.  This only asks the service worker to do things; actually telling the
///     user something happened is the worker's job and works whether or not the page is open.
/// </summary>
public interface IPushService
{
    /// <summary>
    ///     True when the browser needs the user to tap a button before it will ask – it
    ///     refuses to show a permission prompt at any other time.
    /// </summary>
    bool NeedsNativeButton { get; }

    /// <summary>
    /// Reports where the subscription stands without asking the user for permission.
    /// </summary>
    Task<PushState> GetStateAsync();

    /// <summary>
    ///     Subscribes this browser.  Safe to call from anywhere – when the browser insists
    ///     on a tap, nothing here blocks and the native button calls this instead.
    /// </summary>
    Task<PushState> EnableAsync();

    /// <summary>
    ///     Makes <paramref name="button"/> the way to turn notifications on.  Where the browser
    ///     insists on a tap, its prompt is the ONLY thing it will honour that tap with: a click
    ///     that arrives through Blazor's event handling is judged too late and the permission
    ///     comes back 'default'.
    /// </summary>
    /// <param name="button">The element the owner taps to enable.  May be unset (default) when
    /// <see cref="NeedsNativeButton"/> is false.</param>
    Task BindEnableButtonAsync(Microsoft.AspNetCore.Components.ElementReference button,
        Func<PushState, string?, Task> onChanged);
}
