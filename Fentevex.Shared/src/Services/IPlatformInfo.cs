namespace Fentevex.Shared.Services;

/// <summary>
///     The name of the platform this runtime is on.
/// </summary>
public interface IPlatformInfo
{
    /// <summary>
    /// A display name for the runtime platform; nothing here restricts its values.
    /// </summary>
    string Name { get; }
}

/// <summary>
///     Where a push subscription stands.  A single bool would hide why nothing happens –
///     often the reason is that the server's VAPID keys aren't configured, and saying
///     "off" without that left administrators guessing.
/// </summary>
public enum PushState
{
    /// <summary>This browser has no push service at all (no PWA install, no service worker).</summary>
    Unsupported,

    /// <summary>Supported but the server has no keys – subscribing can't succeed until they're set.</summary>
    NotConfigured,

    /// <summary>Blocked at the permission or push-service level.</summary>
    Denied,

    /// <summary>Could be offered.</summary>
    Available,

    /// <summary>
    /// Subscribed; this browser will receive pushes.
    /// </summary>
    Enabled,
}
