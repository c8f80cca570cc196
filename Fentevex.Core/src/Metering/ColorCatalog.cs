/*
 * Lists the allowed color keys and a fallback default, and checks a key by exact match.
 */
namespace Fentevex.Core.Metering;

public static class ColorCatalog
{
    public const string Default = "green";

    public static IReadOnlyList<string> Keys { get; } =
        ["green", "navy", "orange", "blue", "teal", "gold", "red", "slate"];

    /// <summary>
    /// Null gives false, and ordinal comparison rejects "Green".
    /// </summary>
    public static bool IsValid(string key) => key is not null && Keys.Contains(key, StringComparer.Ordinal);
}
