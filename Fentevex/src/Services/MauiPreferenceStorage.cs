/*
 * Wraps the platform's synchronous preference store behind the async interface, so each call
 * finishes before its task returns.
 */
using Fentevex.Shared.Services;

namespace Fentevex.Services;

// Durable platform preferences for small string values.
public sealed class MauiPreferenceStorage : IPreferenceStorage
{
    /// <summary>
    /// A key that was never set yields null, the default passed to Get.
    /// </summary>
    public Task<string?> GetAsync(string key) =>
        Task.FromResult(Preferences.Default.Get<string?>(key, null));

    public Task SetAsync(string key, string value)
    {
        Preferences.Default.Set(key, value);
        return Task.CompletedTask;
    }
}
