/*
 * Supplies an access token asynchronously, or null when none is available.
 */
namespace Fentevex.Services;

public interface IAccessTokenProvider
{
    Task<string?> GetAccessTokenAsync(CancellationToken ct);
}
