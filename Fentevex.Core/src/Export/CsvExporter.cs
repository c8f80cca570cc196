using System.Globalization;
using System.Text;
using Fentevex.Core.Metering;

namespace Fentevex.Core.Export;

/// <summary>Labels for fixed columns and values, taken from the caller's localised strings.</summary>
public sealed record ExportTexts(string Date, string Time, string Comment, string Yes, string No);

/// <summary>
/// Builds the text document for a category's entries; the caller decides where it is saved
/// or where it is sent.
/// <para>
/// Spreadsheet software choses separators from locale rather than from the file itself.
/// German users by and large expect <c>;</c> as field separator and <c>,</c> as decimal mark;
/// English-speaking users expect the opposite. The BOM gives Excel the encoding explicitly.
/// </para>
/// </summary>
public static class CsvExporter
{
    public static string Category(
        CategoryDto category, IEnumerable<EntryDto> entries, CultureInfo culture, ExportTexts texts)
    {
        // Cultures using a comma as decimal mark get ";" as the field separator, so decimal values
        // never clash with the separator.
        var separator = culture.NumberFormat.NumberDecimalSeparator == "," ? ';' : ',';

        // The string starts with a BOM, so whoever writes it out must not add another one.
        var document = new StringBuilder("\uFEFF");
        var headers = new List<string> { texts.Date, texts.Time };
        headers.AddRange(category.Fields.Select(f =>
            string.IsNullOrWhiteSpace(f.Unit) ? f.Name : $"{f.Name} ({f.Unit})"));
        headers.Add(texts.Comment);
        AppendRow(document, headers, separator);

        // Only live entries of this category are exported, in timestamp order whatever the input
        // order.
        foreach (var entry in entries
            .Where(e => !e.IsDeleted && e.CategoryId == category.Id)
            .OrderBy(e => e.Timestamp))
        {
            var row = new List<string>
            {
                entry.Timestamp.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                entry.Timestamp.TimeOfDay.ToString("HH:mm", CultureInfo.InvariantCulture),
            };
            foreach (var field in category.Fields)
                row.Add(entry.ValueOf(field.Id) is { } value
                    ? Format(field, value, culture, texts) : string.Empty);
            row.Add(entry.Comment ?? string.Empty);

            AppendRow(document, row, separator);
        }

        return document.ToString();
    }

    /// <summary>A safe file name derived from the category name, never empty.</summary>
    public static string FileName(CategoryDto category, string extension)
    {
        var stem = new string(category.Name.Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray()).Trim('-');
        // An empty stem would give "fentevex-.ext", so it falls back to "export".
        return $"fentevex-{(stem.Length == 0 ? "export" : stem.ToLowerInvariant())}.{extension}";
    }

    private static string Format(FieldDto field, decimal value, CultureInfo culture, ExportTexts texts) =>
        field.Type switch
        {
            FieldType.YesNo => value == 1 ? texts.Yes : texts.No,
            _ => value.ToString("0.######", culture),
        };

    private static void AppendRow(StringBuilder builder, IEnumerable<string> cells, char separator)
    {
        builder.AppendJoin(separator, cells.Select(c => Escape(c, separator)));
        builder.Append("\r\n");
    }

    private static string Escape(string value, char separator)
    {
        // Spreadsheets interpret cells starting with these characters as formulas.
        if (value.Length > 0 && "+-=@".Contains(value[0])
            && !decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out _)
            && !decimal.TryParse(value, NumberStyles.Any, CultureInfo.GetCultureInfo("de-DE"), out _))
            value = "'" + value;

        // Quoting happens after the prefix, so a cell that needs both comes out as the quoted,
        // prefixed text.
        return value.IndexOfAny([separator, '"', '\r', '\n']) < 0
            ? value
            : "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }
}
