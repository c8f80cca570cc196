using System.Net;

namespace Fentevex.Core.Validation;

/// <summary>Which browser push endpoints this server would deliver to.</summary>
public static class PushEndpointPolicy
{
    public const int EndpointMaxLength = 1024;

    /// <summary>
    /// An absolute https address of bounded length, with no user info, whose host is a name:
    /// neither a loopback host nor an IP literal.
    /// </summary>
    public static bool IsAllowed(string? endpoint)
    {
        if (string.IsNullOrEmpty(endpoint) || endpoint.Length > EndpointMaxLength)
            return false;

        if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            return false;

        if (uri.UserInfo.Length > 0 || uri.IsLoopback || uri.HostNameType != UriHostNameType.Dns)
            return false;

        return !uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            && !uri.Host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase)
            && !IPAddress.TryParse(uri.Host, out _);
    }
}
