/*
 * Lists the thirty allowed icon keys, including the default "gauge", and checks whether a given
 * key is one of them.
 */
namespace Fentevex.Core.Metering;

public static class IconCatalog
{
    public const string Default = "gauge";

    public static IReadOnlyList<string> Keys { get; } =
    [
        "gauge","bolt","flame","droplet","thermometer","sun","leaf","car","fuel",
        "scale","utensils","beef","coffee","glass-water","pill","heart-pulse","moon",
        "smile","activity","footprints","bike","dumbbell","waves","trophy",
        "wallet","piggy-bank","shopping-cart","book-open","star","target",
    ];

    /// <summary>
    /// Null gives false, and ordinal comparison means case and hyphens must match exactly, so
    /// "Book-Open" is rejected.
    /// </summary>
    public static bool IsValid(string key) => key is not null && Keys.Contains(key, StringComparer.Ordinal);
}
