using System.Net.Http.Json;
using System.Text.Json;
using Fentevex.Core.Contracts;

namespace Fentevex.Shared.Services;

/// <summary>
/// Reads the published version information from the anonymous version endpoint.
/// </summary>
public sealed class ReleaseClient
{
    /// <summary>
    /// Built once and shared across calls so the same serializer options as the rest of the
    /// contracts apply.
    /// </summary>
    private static readonly JsonSerializerOptions Json = FentevexJson.CreateOptions();
    private readonly HttpClient http;

    /// <summary>Creates the client from the host-configured API base.</summary>
    public ReleaseClient(HttpClient http) => this.http = http;

    /// <summary>
    /// Gets the server-published compatibility and release information.
    /// </summary>
    public async Task<VersionResponse> GetVersionsAsync(
        CancellationToken ct = default) =>
        await this.http.GetFromJsonAsync<VersionResponse>("api/version", Json, ct)
        ?? throw new JsonException("Empty version response.");
}
