/*
 * Checks one entry against its category and collects every problem instead of stopping at the
 * first. Each problem is a property path plus a short code, and an empty result means the entry
 * passed.
 */
using Fentevex.Core.Metering;

namespace Fentevex.Core.Validation;

public static class EntryValidator
{
    public static IReadOnlyList<ValidationError> Validate(EntryDto entry, CategoryDto category)
    {
        var errors = new List<ValidationError>();
        if (entry.Id == Guid.Empty)
            errors.Add(new ValidationError("Id", "required"));
        // Both year bounds are inclusive.
        var year = entry.Timestamp.Year;
        if (year is < MeteringRules.MinYear or > MeteringRules.MaxYear)
            errors.Add(new ValidationError("Timestamp", "out_of_range"));

        CategoryValidator.Text(errors, "Comment", entry.Comment, MeteringRules.CommentMaxLength, required: false);

        // Null Values counts as empty, so the duplicate and required checks still run, and only
        // note-only categories accept an entry with no values.
        var values = entry.Values ?? [];
        // Reported once however many repeats there are, while each repeated value is still checked
        // below.
        if (values.Select(v => v.FieldId).Distinct().Count() != values.Count)
            errors.Add(new ValidationError("Values", "duplicate"));
        if (!category.IsNoteOnly && values.Count == 0)
            errors.Add(new ValidationError("Values", "required"));

        foreach (var value in values)
        {
            var path = $"Values.{value.FieldId}";
            var field = category.Field(value.FieldId);
            if (field is null)
            {
                errors.Add(new ValidationError(path, "unknown_field"));
                // An unknown field has no type, so its range check is skipped.
                continue;
            }
            // YesNo accepts only 0 or 1, and Duration accepts 0 through 100,000,000 inclusive.
            // Every other type must lie within plus or minus MaxAbsValue.
            var ok = field.Type switch
            {
                FieldType.YesNo => value.Value is 0m or 1m,
                FieldType.Duration => value.Value is >= 0m and <= 100_000_000m,
                _ => Math.Abs(value.Value) <= MeteringRules.MaxAbsValue,
            };
            if (!ok)
                errors.Add(new ValidationError(path, "out_of_range"));
        }
        return errors;
    }
}
