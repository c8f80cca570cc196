using System.Globalization;

namespace Fentevex.Core.Metering;

/// <summary>
/// Number formatting, shared by entry lists, diagrams and exports.
/// </summary>
public static class ValueFormat
{
    /// <summary>
    /// Formats a value with the field's decimal count, its unit, or as a duration.
    /// A null field means the unit could not be resolved.
    /// </summary>
    public static string Format(
        FieldDto? field,
        decimal value,
        CultureInfo culture,
        bool withUnit = true,
        int? decimals = null)
    {
        // With no field there are no decimals or unit to go by, so the value is shown as a whole
        // number, e.g. 2.6 becomes "3".
        if (field is null) return value.ToString("N0", culture);

        var number = field.Type switch
        {
            FieldType.Duration => Duration(value, culture),
            FieldType.YesNo => value.ToString(value == decimal.Truncate(value) ? "N0" : "N1", culture),
            _ => value.ToString("N" + (decimals ?? field.EffectiveDecimals), culture),
        };

        var unit = Unit(field);
        return withUnit && unit.Length > 0 ? $"{number} {unit}" : number;
    }

    /// <summary>The unit to show next to a value. Money defaults to €.</summary>
    public static string Unit(FieldDto field) => field.Type switch
    {
        FieldType.Money => string.IsNullOrWhiteSpace(field.Unit) ? "€" : field.Unit.Trim(),
        FieldType.Duration => "h",
        FieldType.YesNo => string.Empty,
        _ => field.Unit?.Trim() ?? string.Empty,
    };

    /// <summary>Minutes as hours and minutes: <c>90</c> becomes <c>1:30</c>. Negative values keep their sign.</summary>
    public static string Duration(decimal minutes, CultureInfo culture)
    {
        // The value is rounded to whole minutes first, with halves rounded away from zero: 89.5
        // becomes 90 and formats as "1:30".
        var total = (long)Math.Round(minutes, MidpointRounding.AwayFromZero);
        var sign = total < 0 ? "-" : string.Empty;
        total = Math.Abs(total);

        // Hours get group separators and minutes always take two digits, e.g. 605 gives "10:05".
        return $"{sign}{(total / 60).ToString("N0", culture)}:{total % 60:00}";
    }
}
