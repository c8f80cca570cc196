/*
 * Checks a category sent by a client against fixed limits and returns every problem found rather
 * than stopping at the first. MeteringRules holds the limits. Validate runs the top-level checks
 * and then hands off to the field, goal and reminder checks, which all append to one shared list.
 * Text applies the trim-and-length rule to each text value.
 */
using Fentevex.Core.Metering;
using NodaTime;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Fentevex.Core.Validation;

/// <summary>
/// The contract of the metering fields. The hard upper limits stand here.
/// </summary>
public static class MeteringRules
{
    public const int NameMaxLength = 60;
    public const int DescriptionMaxLength = 500;
    public const int FieldNameMaxLength = 40;
    public const int UnitMaxLength = 12;
    public const int MaxFields = 6;
    public const int MaxDecimals = 4;
    public const int CommentMaxLength = 1000;

    public const int MinYear = 1900;
    public const int MaxYear = 2200;

    public const int MaxCategoriesPerUser = 200;
    public const int MaxEntriesPerCategory = 100_000;
    public const int MaxDevicesPerUser = 10;
    public const int MaxChangesPerSync = 1_000;
    public const int FeedbackMaxLength = 2000;

    public const decimal MaxAbsValue = 99_999_999_999_999M;
}

public static class CategoryValidator
{
    /// <summary>
    /// Returns an empty list when the category passes; otherwise each entry pairs a field path with
    /// a short code such as "too_long".
    /// </summary>
    public static IReadOnlyList<ValidationError> Validate(CategoryDto category)
    {
        var errors = new List<ValidationError>();

        if (category.Id == Guid.Empty)
            errors.Add(new("Id", "required"));

        // Whitespace-only names count as missing, so "   " gives "required" rather than passing.
        Text(errors, nameof(CategoryDto.Name), category.Name, MeteringRules.NameMaxLength, required: true);
        Text(errors, nameof(CategoryDto.Description), category.Description, MeteringRules.DescriptionMaxLength, required: false);

        if (!IconCatalog.IsValid(category.Icon))
            errors.Add(new(nameof(CategoryDto.Icon), "invalid_icon"));
        if (!ColorCatalog.IsValid(category.Color))
            errors.Add(new(nameof(CategoryDto.Color), "invalid_color"));
        // Enum.IsDefined rejects numeric values cast into the enum that match no named member.
        if (!Enum.IsDefined(category.Chart))
            errors.Add(new(nameof(CategoryDto.Chart), "invalid"));
        if (!Enum.IsDefined(category.Period))
            errors.Add(new(nameof(CategoryDto.Period), "invalid"));

        // Both ends are inclusive: 0 and 100000 pass, -1 and 100001 fail.
        if (category.SortOrder is < 0 or > 100_000)
            errors.Add(new(nameof(CategoryDto.SortOrder), "out_of_range"));

        ValidateFields(errors, category.Fields);
        ValidateGoal(errors, category);
        ValidateReminder(errors, category.Reminder);

        return errors;
    }

    private static void ValidateFields(List<ValidationError> errors, IReadOnlyList<FieldDto>? fields)
    {
        // A null list stops here, so no per-field errors follow; ValidateGoal then also reports
        // unknown_field for any goal.
        if (fields is null)
        {
            errors.Add(new(nameof(CategoryDto.Fields), "required"));
            return;
        }

        // Seven or more fields are reported, but checking continues, so each field still gets its
        // own errors.
        if (fields.Count > MeteringRules.MaxFields)
            errors.Add(new(nameof(CategoryDto.Fields), "too_many"));

        // Stable ids must be set and unique across the whole list.
        if (fields.Select(f => f.Id).Distinct().Count() != fields.Count || fields.Any(f => f.Id == Guid.Empty))
            errors.Add(new(nameof(CategoryDto.Fields), "invalid"));

        // A field name must be unique within the category, regardless of case and surrounding
        // whitespace.
        if (fields.Select(f => f.Name?.Trim().ToUpperInvariant()).Distinct().Count() != fields.Count)
            errors.Add(new(nameof(CategoryDto.Fields), "duplicate"));

        // Each field's errors carry its list position, so a name error on the third field is
        // reported as "Fields[2].Name".
        for (var index = 0; index < fields.Count; index++)
        {
            var field = fields[index];
            var path = $"{nameof(CategoryDto.Fields)}[{index}]";
            Text(errors, $"{path}.{nameof(FieldDto.Name)}", field.Name, MeteringRules.FieldNameMaxLength, required: true);
            Text(errors, $"{path}.{nameof(FieldDto.Unit)}", field.Unit, MeteringRules.UnitMaxLength, required: false);
            if (!Enum.IsDefined(field.Type))
                errors.Add(new($"{path}.{nameof(FieldDto.Type)}", "invalid"));
            if (!Enum.IsDefined(field.Aggregation))
                errors.Add(new($"{path}.{nameof(FieldDto.Aggregation)}", "invalid"));
            // From 0 to 4 decimals pass, both ends inclusive.
            if (field.Decimals is < 0 or > MeteringRules.MaxDecimals)
                errors.Add(new($"{path}.{nameof(FieldDto.Decimals)}", "out_of_range"));
        }
    }

    private static void ValidateGoal(List<ValidationError> errors, CategoryDto category)
    {
        var goal = category.Goal;
        // A category without a goal passes this step; none of the goal checks run.
        if (goal is null)
            return;

        // A goal refers to a field of the same category — a foreign or unknown FieldId would be a
        // dead pointer that nothing resolves.
        if (category.Fields?.FirstOrDefault(f => f.Id == goal.FieldId) is null)
            errors.Add(new($"{nameof(CategoryDto.Goal)}.{nameof(GoalDto.FieldId)}", "unknown_field"));

        if (!Enum.IsDefined(goal.Direction))
            errors.Add(new($"{nameof(CategoryDto.Goal)}.{nameof(GoalDto.Direction)}", "invalid"));
        if (!Enum.IsDefined(goal.Period))
            errors.Add(new($"{nameof(CategoryDto.Goal)}.{nameof(GoalDto.Period)}", "invalid"));

        // Negative targets fail, and MaxAbsValue itself still passes.
        if (goal.Target is < 0 or > MeteringRules.MaxAbsValue)
            errors.Add(new($"{nameof(CategoryDto.Goal)}.{nameof(GoalDto.Target)}", "out_of_range"));
    }

    private static void ValidateReminder(List<ValidationError> errors, ReminderDto? reminder)
    {
        if (reminder is null)
            return;

        const string path = nameof(CategoryDto.Reminder);
        switch (reminder.Frequency)
        {
            // A daily reminder needs no day, so DayOfWeek and DayOfMonth are not looked at.
            case ReminderFrequency.Daily:
                break;
            case ReminderFrequency.Weekly:
                // A missing day and IsoDayOfWeek.None both give "required".
                if (reminder.DayOfWeek is not IsoDayOfWeek day || day == IsoDayOfWeek.None)
                    errors.Add(new($"{path}.{nameof(ReminderDto.DayOfWeek)}", "required"));
                break;
            case ReminderFrequency.Monthly:
                // Only days 1 to 28 pass, so day 29, 30 or 31 gives out_of_range, as does a
                // missing day.
                if (reminder.DayOfMonth is not int dayOfMonth ||
                    dayOfMonth is < 1 or > 28)
                    errors.Add(new($"{path}.{nameof(ReminderDto.DayOfMonth)}", "out_of_range"));
                break;
            // Any frequency outside the three named cases, such as an undefined numeric value,
            // lands here.
            default:
                errors.Add(new($"{path}.{nameof(ReminderDto.Frequency)}", "invalid"));
                break;
        }
    }

    /// <summary>
    /// Trims before measuring, so "  Steps  " counts as 5 characters; null, empty and
    /// whitespace-only values are treated alike, and an optional one adds no error.
    /// </summary>
    internal static void Text(List<ValidationError> errors, string field, string? value, int maxLength, bool required)
    {
        var text = value?.Trim();
        if (string.IsNullOrEmpty(text))
        {
            if (required)
                errors.Add(new(field, "required"));
        }
        else if (text.Length > maxLength)
            errors.Add(new(field, "too_long"));
    }
}
