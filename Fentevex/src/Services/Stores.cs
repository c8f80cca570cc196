using Fentevex.Shared.Diagnostics;
using Fentevex.Shared.Services;

namespace Fentevex.Services;

// FileLocalStore keeps each key as a JSON file in the app data directory.
public sealed class FileLocalStore : ILocalStore
{
    /// <summary>
    /// Every character other than letters, digits, '-' and '.' becomes '_', so "a/b c" maps to
    /// "a_b_c.json"; distinct keys can therefore share one file.
    /// </summary>
    private static string PathOf(string key) => Path.Combine(
        FileSystem.AppDataDirectory,
        new string([.. key.Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '.' ? c : '_')]) + ".json");

    public async Task<string?> ReadAsync(string key)
    {
        var path = PathOf(key);
        // A key never written reads as null, not an empty string.
        return File.Exists(path) ? await File.ReadAllTextAsync(path) : null;
    }

    public async Task WriteAsync(string key, string value)
    {
        // Atomic replace so a crash mid-write cannot leave a torn file.
        var path = PathOf(key);
        var tmp = path + ".tmp";
        await File.WriteAllTextAsync(tmp, value);
        // The temp file sits beside the target, so the move replaces the old file in one step; a
        // reader sees either the old or the new content.
        File.Move(tmp, path, overwrite: true);
    }

    public Task DeleteAsync(string key)
    {
        var path = PathOf(key);
        if (File.Exists(path)) File.Delete(path);
        return Task.CompletedTask;
    }
}

// ShareFileSaver writes the file to the app cache and opens the OS share
// sheet, which is the standard MAUI way to "save" a file to the device.
public sealed class ShareFileSaver : IFileSaver
{
    public async Task SaveAsync(string fileName, string contentType, string content)
    {
        // An existing cached file with the same name is overwritten; the file stays in the cache
        // after sharing.
        var path = Path.Combine(FileSystem.CacheDirectory, fileName);
        await File.WriteAllTextAsync(path, content);
        await Share.Default.RequestAsync(new ShareFileRequest(fileName,
            new ShareFile(path, contentType)));
    }

    public async Task SaveAsync(string fileName, string contentType, byte[] content)
    {
        var path = Path.Combine(FileSystem.CacheDirectory, fileName);
        await File.WriteAllBytesAsync(path, content);
        await Share.Default.RequestAsync(new ShareFileRequest(fileName,
            new ShareFile(path, contentType)));
    }
}

public sealed class MauiShareService : IShareService
{
    public async Task<bool> ShareAsync(string title, string text)
    {
        // Always reports true; the share sheet result is not inspected.
        await Share.Default.RequestAsync(new ShareTextRequest(text, title));
        return true;
    }
}

public sealed class MauiPlatformInfo : IPlatformInfo
{
    public string Name => DeviceInfo.Current.Platform.ToString();
}

// DevLoginAccountService signs in through the backend's development login
// endpoint.
public sealed class DevLoginAccountService(HttpClient http, FentevexApiClient api) : IAccountService
{
    public event Action? Changed;

    public async Task<AccountState> GetStateAsync(CancellationToken ct = default)
    {
        try
        {
            // Network failures count as signed out so the UI can still render; other exceptions
            // propagate.
            var me = await api.GetMeAsync(ct);
            return me.IsAuthenticated
                ? new AccountState(true, me.Name, me.Email, me.Id, false, false)
                : AccountState.Anonymous;
        }
        catch (HttpRequestException)
        {
            return AccountState.Anonymous;
        }
    }

    public async Task LoginAsync(string? returnUrl = null)
    {
        // Listeners are notified only after a success status; a failing login throws before
        // Changed fires.
        using var response = await http.GetAsync("auth/dev-login");
        response.EnsureSuccessStatusCode();
        Changed?.Invoke();
    }

    public async Task LogoutAsync()
    {
        await api.LogoutAsync();
        Changed?.Invoke();
    }
}
