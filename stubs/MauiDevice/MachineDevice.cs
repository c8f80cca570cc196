// Stand-in for the device under MAUI Essentials. On plain net10.0 Essentials has no platform and throws
// for Preferences, FileSystem, DeviceInfo, Share and Launcher; this implements those interfaces for this
// machine (preferences in a file in a data folder, that folder as app data with a cache folder under it,
// this machine's OS as the device, share and open requests written to the console) and installs them
// through Essentials' own SetDefault / SetCurrent.
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace MauiDevice;

public static class MachineDevice
{
    /// <summary>Makes this machine the device, with its data kept in <paramref name="dataFolder"/>.</summary>
    public static void Install(string dataFolder)
    {
        var files = new MachineFileSystem(Path.GetFullPath(dataFolder));
        Set(typeof(Preferences), "SetDefault", new FilePreferences(Path.Combine(files.AppDataDirectory, "preferences.json")));
        Set(typeof(FileSystem), "SetCurrent", files);
        Set(typeof(DeviceInfo), "SetCurrent", new MachineDeviceInfo());
        Set(typeof(Share), "SetDefault", new ConsoleShare());
        Set(typeof(Launcher), "SetDefault", new ConsoleLauncher());
    }

    private static void Set(Type type, string method, object implementation) =>
        type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!
            .Invoke(null, [implementation]);
}

/// <summary>Preferences as one JSON file of names and invariant texts, per shared name.</summary>
internal sealed class FilePreferences(string path) : IPreferences
{
    private readonly object gate = new();

    private static string Key(string key, string? sharedName) => sharedName is null ? key : sharedName + "/" + key;

    private Dictionary<string, string> Read() =>
        File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? [] : [];

    private void Write(Dictionary<string, string> values) => File.WriteAllText(path, JsonSerializer.Serialize(values));

    public bool ContainsKey(string key, string? sharedName = null)
    {
        lock (gate) return Read().ContainsKey(Key(key, sharedName));
    }

    public void Remove(string key, string? sharedName = null)
    {
        lock (gate)
        {
            var values = Read();
            if (values.Remove(Key(key, sharedName))) Write(values);
        }
    }

    public void Clear(string? sharedName = null)
    {
        // With no shared name this keeps no key, so the named stores are emptied too, unlike
        // Essentials, where Clear() without a name leaves the named stores alone.
        lock (gate) Write(Read().Where(p => sharedName is not null && !p.Key.StartsWith(sharedName + "/", StringComparison.Ordinal)).ToDictionary());
    }

    public void Set<T>(string key, T value, string? sharedName = null)
    {
        lock (gate)
        {
            var values = Read();
            if (value is null) values.Remove(Key(key, sharedName));
            else values[Key(key, sharedName)] = Convert.ToString(value, CultureInfo.InvariantCulture)!;
            Write(values);
        }
    }

    public T Get<T>(string key, T defaultValue, string? sharedName = null)
    {
        lock (gate)
        {
            if (!Read().TryGetValue(Key(key, sharedName), out var text)) return defaultValue;
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            return (T)Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}

internal sealed class MachineFileSystem : IFileSystem
{
    public MachineFileSystem(string dataFolder)
    {
        AppDataDirectory = Directory.CreateDirectory(dataFolder).FullName;
        CacheDirectory = Directory.CreateDirectory(Path.Combine(dataFolder, "cache")).FullName;
    }

    public string CacheDirectory { get; }

    public string AppDataDirectory { get; }

    public Task<Stream> OpenAppPackageFileAsync(string filename) =>
        Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));

    public Task<bool> AppPackageFileExistsAsync(string filename) =>
        Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
}

internal sealed class MachineDeviceInfo : IDeviceInfo
{
    /// <summary>
    /// The OS architecture stands in as the model and Manufacturer is empty, unlike Essentials,
    /// which gives the device's maker and model.
    /// </summary>
    public string Model => RuntimeInformation.OSArchitecture.ToString();

    public string Manufacturer => "";

    public string Name => Environment.MachineName;

    public string VersionString => Environment.OSVersion.Version.ToString();

    public Version Version => Environment.OSVersion.Version;

    public DevicePlatform Platform => DevicePlatform.Create(
        OperatingSystem.IsLinux() ? "Linux" : OperatingSystem.IsMacOS() ? "macOS" : Environment.OSVersion.Platform.ToString());

    public DeviceIdiom Idiom => DeviceIdiom.Desktop;

    public DeviceType DeviceType => DeviceType.Physical;
}

internal sealed class ConsoleShare : IShare
{
    /// <summary>
    /// Share requests are only printed and no share sheet is shown, unlike Essentials.
    /// </summary>
    public Task RequestAsync(ShareTextRequest request)
    {
        Console.WriteLine($"share: {request.Title}: {request.Text}");
        return Task.CompletedTask;
    }

    public Task RequestAsync(ShareFileRequest request)
    {
        Console.WriteLine($"share: {request.Title}: {request.File?.FullPath}");
        return Task.CompletedTask;
    }

    public Task RequestAsync(ShareMultipleFilesRequest request)
    {
        foreach (var file in request.Files ?? [])
            Console.WriteLine($"share: {request.Title}: {file.FullPath}");
        return Task.CompletedTask;
    }
}

internal sealed class ConsoleLauncher : ILauncher
{
    /// <summary>
    /// Every address counts as openable, and OpenAsync only prints it and answers true, unlike
    /// Essentials, which asks the platform and hands the address to the system's handler.
    /// </summary>
    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);

    public Task<bool> OpenAsync(Uri uri)
    {
        Console.WriteLine($"open: {uri}");
        return Task.FromResult(true);
    }

    public Task<bool> OpenAsync(OpenFileRequest request)
    {
        Console.WriteLine($"open: {request.File?.FullPath}");
        return Task.FromResult(true);
    }

    public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);
}
