using Fentevex.Shared.Services;

namespace Fentevex.Services;

// Adds the access token, when one is available, as a bearer token to outgoing
// HTTP requests.
public sealed class BearerTokenHandler(IAccessTokenProvider tokens,
    HttpMessageHandler inner) : DelegatingHandler(inner)
{
    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // When no token is available the request is still sent, just without an Authorization
        // header, so anonymous endpoints keep working.
        var token = await tokens.GetAccessTokenAsync(cancellationToken);
        if (token is not null)
            request.Headers.Authorization = new("Bearer", token);
        return await base.SendAsync(request, cancellationToken);
    }
}
