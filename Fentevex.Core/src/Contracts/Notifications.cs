using NodaTime;

namespace Fentevex.Core.Contracts;

/// <summary>
/// Fields of a browser PushSubscription: Endpoint is the push service URL, P256dh and Auth are its
/// encryption keys.
/// </summary>
public sealed record WebPushSubscription(string Endpoint, string P256dh, string Auth);

/// <summary>
/// Token serves native push platforms, WebPush browser subscriptions.
/// </summary>
public sealed record DeviceRequest(
    DevicePlatform Platform,
    string? Name,
    string? Token,
    WebPushSubscription? WebPush);

public sealed record DeviceResponse(Guid Id, DevicePlatform Platform, string? Name, Instant LastSeenAt);

/// <summary>Public VAPID key the browser needs to subscribe (null when Web Push is disabled on the server).</summary>
public sealed record PushConfigResponse(string? WebPushPublicKey);

public sealed record TestPushResponse(int Delivered, int Devices);
