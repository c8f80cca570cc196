/*
 * Wraps calls to the server's API and reads their results with one shared set of JSON options.
 * Each public method goes through Get or one of the two Send overloads, which build the request
 * and then pass the response to Read or EnsureSuccess. EnsureSuccess turns any non-success status
 * into an ApiException carrying the status, plus a code, per-field errors and a trace id when the
 * body is JSON. The two export methods call HttpClient directly, so their failures surface as
 * HttpClient's own exceptions rather than ApiException.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Fentevex.Core.Contracts;

namespace Fentevex.Shared.Services;

/// <summary>A failed response, with the problem details from the server.</summary>
public sealed class ApiException(
  HttpStatusCode status,
  string? code,
  IReadOnlyDictionary<string, string[]> errors,
  string? traceId) : Exception($"The request failed with status {(int)status}")
{
  public HttpStatusCode Status { get; } = status;
  public string? Code { get; } = code;
  /// <summary>
  /// As built by EnsureSuccess, this maps a field name to its messages and is empty, never null,
  /// when the response had no usable "errors" object.
  /// </summary>
  public IReadOnlyDictionary<string, string[]> Errors { get; } = errors;
  public string? TraceId { get; } = traceId;
}

/// <summary>
/// A small typed client for the Fentevex web API. The <see cref="HttpClient"/> is configured by the
/// composition root.
/// </summary>
public sealed class FentevexApiClient(HttpClient http)
{
  /// <summary>
  /// One static options instance serves every request and response, so bodies are written and read
  /// with the same conventions.
  /// </summary>
  private static readonly JsonSerializerOptions Json = FentevexJson.CreateOptions();

  /// <summary>Who the signed-in caller is, and his or her roles.</summary>
  public Task<MeResponse?> GetMeAsync(CancellationToken ct = default)
    => Get<MeResponse?>("api/auth/me", ct);

  public Task<LogoutResponse?> LogoutAsync(CancellationToken ct = default)
    => Send<LogoutResponse>(HttpMethod.Post, "api/auth/logout", body: null, ct);

  public Task<SyncResponse?> SyncAsync(SyncRequest request, CancellationToken ct = default)
    => Send<SyncResponse>(HttpMethod.Post, "api/v1/sync", request, ct);

  /// <summary>A category's entries, as an Excel workbook.</summary>
  public Task<byte[]> ExportExcelAsync(Guid categoryId, CancellationToken ct = default)
    => http.GetByteArrayAsync($"api/v1/categories/{categoryId}/export.xlsx", ct);

  /// <summary>Sends feedback to the server.</summary>
  public Task SendFeedbackAsync(FeedbackRequest request, CancellationToken ct = default)
    => Send(HttpMethod.Post, "api/v1/feedback", request, ct);

  /// <summary>The signed-in person's own data.</summary>
  public Task<ProfileResponse?> GetProfileAsync(CancellationToken ct = default)
    => Get<ProfileResponse>("api/v1/profile", ct);

  /// <summary>Saves the preferences.</summary>
  public Task<ProfileResponse?> UpdateProfileAsync(ProfileRequest request, CancellationToken ct = default)
    => Send<ProfileResponse>(HttpMethod.Put, "api/v1/profile", request, ct);

  public Task<IReadOnlyList<DeviceResponse>?> GetDevicesAsync(CancellationToken ct = default)
    => Get<IReadOnlyList<DeviceResponse>>("api/v1/devices", ct);

  /// <summary>Records a device.</summary>
  public Task<DeviceResponse?> RegisterDeviceAsync(DeviceRequest request, CancellationToken ct = default)
    => Send<DeviceResponse>(HttpMethod.Post, "api/v1/devices", request, ct);

  public Task DeleteDeviceAsync(Guid id, CancellationToken ct = default)
    => Send(HttpMethod.Delete, $"api/v1/devices/{id}", body: null, ct);

  /// <summary>Asks the server to deliver a test message to the caller's devices.</summary>
  public Task<TestPushResponse?> SendTestPushAsync(CancellationToken ct = default)
    => Send<TestPushResponse>(HttpMethod.Post, "api/v1/devices/test", body: null, ct);

  /// <summary>The configuration for push notifications.</summary>
  public Task<PushConfigResponse?> GetPushConfigAsync(CancellationToken ct = default)
    => Get<PushConfigResponse>("api/v1/push/config", ct);

  /// <summary>Everything stored under the current account.</summary>
  public Task<string> ExportAccountAsync(CancellationToken ct = default)
    => http.GetStringAsync("api/v1/account/export", ct);

  public Task DeleteAccountAsync(CancellationToken ct = default)
    => Send(HttpMethod.Delete, "api/v1/account", body: null, ct);

  private async Task<T?> Get<T>(string url, CancellationToken ct)
  {
    // The response is disposed only after Read has finished with its content, because Read is
    // awaited inside the using scope.
    using var response = await http.GetAsync(url, ct);
    return await Read<T>(response, ct);
  }

  private async Task<T?> Send<T>(HttpMethod method, string url, object? body, CancellationToken ct)
  {
    using var response = await http.SendAsync(CreateRequest(method, url, body), ct);
    return await Read<T>(response, ct);
  }

  private async Task Send(HttpMethod method, string url, object? body, CancellationToken ct)
  {
    using var response = await http.SendAsync(CreateRequest(method, url, body), ct);
    await EnsureSuccess(response, ct);
  }

  /// <summary>
  /// Serializing by the runtime type of body keeps the properties of whatever object was passed in;
  /// a null body produces a request with no content, as for logout and the deletes.
  /// </summary>
  private static HttpRequestMessage CreateRequest(HttpMethod method, string url, object? body) => new(method, url)
  {
    Content = body is null ? null : JsonContent.Create(body, body.GetType(), options: Json)
  };

  private static async Task<T?> Read<T>(HttpResponseMessage response, CancellationToken ct)
  {
    // The status is checked before reading, so an error body is never deserialized as T.
    await EnsureSuccess(response, ct);
    // A JSON null body yields the default of T, which is why every typed call returns a nullable
    // result.
    return await response.Content.ReadFromJsonAsync<T>(Json, ct);
  }

  private static async Task EnsureSuccess(HttpResponseMessage response, CancellationToken ct)
  {
    if (response.IsSuccessStatusCode)
      return;

    string? code = null;
    string? traceId = null;
    var errors = new Dictionary<string, string[]>();

    // A media type such as "application/problem+json" matches this test; for any other body, code
    // and traceId stay null and errors stays empty.
    if (response.Content.Headers.ContentType?.MediaType?.Contains("json", StringComparison.OrdinalIgnoreCase) == true)
    {
      using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
      if (document.RootElement.TryGetProperty("code", out var codeElement))
        code = codeElement.GetString();
      // The trace id is taken only when it is a JSON string, so another kind of value leaves it
      // null instead of failing.
      if (document.RootElement.TryGetProperty("traceId", out var traceElement) && traceElement.ValueKind == JsonValueKind.String)
        traceId = traceElement.GetString();
      if (document.RootElement.TryGetProperty("errors", out var errorsElement) && errorsElement.ValueKind == JsonValueKind.Object)
      {
        // Each property's value is read as an array, and null entries become empty strings; for
        // example, {"errors":{"Name":["Required",null]}} gives Errors["Name"] = ["Required", ""].
        foreach (var property in errorsElement.EnumerateObject())
          errors[property.Name] = property.Value.EnumerateArray().Select(v => v.GetString() ?? string.Empty).ToArray();
      }
    }

    // This is thrown for every non-success status, whether or not any details could be parsed from
    // the body.
    throw new ApiException(response.StatusCode, code, errors, traceId);
  }
}
