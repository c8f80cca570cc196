using System.Text.Json;
using Fentevex.Core.Contracts;
using Fentevex.Shared.Diagnostics;

namespace Fentevex.Services;

/// <summary>
/// Keeps pending error reports in a single file in the app's private data directory.
/// Taking the reports removes the file.
/// </summary>
public sealed class FileErrorReportStore : IErrorReportStore
{
    private static readonly JsonSerializerOptions Json = FentevexJson.CreateOptions();

    private static string FilePath => Path.Combine(
        FileSystem.AppDataDirectory, "pending-error-reports.json");

    /// <summary>
    /// Overwrites any pending reports instead of appending to them.
    /// </summary>
    public void Save(IReadOnlyList<ClientLogEntry> entries) =>
        File.WriteAllText(FilePath, JsonSerializer.Serialize(entries, Json));

    /// <summary>
    /// Reports are handed out at most once: the file is deleted even when parsing fails, so a
    /// corrupt file is dropped rather than retried forever.
    /// </summary>
    public IReadOnlyList<ClientLogEntry> TakeAll()
    {
        var path = FilePath;
        if (!File.Exists(path)) return [];
        try
        {
            return JsonSerializer.Deserialize<List<ClientLogEntry>>(
                       File.ReadAllText(path), Json) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
        finally
        {
            File.Delete(path);
        }
    }
}
