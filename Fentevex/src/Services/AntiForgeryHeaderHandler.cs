namespace Fentevex.Services;

// Marks every request as the app's own, the way the error reporter does, so the server can tell it
// from a cross-site form that rides on the same cookie.
public sealed class AntiForgeryHeaderHandler(HttpMessageHandler inner) : DelegatingHandler(inner)
{
    protected override Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, CancellationToken cancellationToken)
    {
        request.Headers.TryAddWithoutValidation("X-Requested-With", "Fentevex");
        return base.SendAsync(request, cancellationToken);
    }
}
