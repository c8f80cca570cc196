/*
 * Checks a profile update: the time zone id must resolve through the given provider, and language
 * and theme must each match one of the fixed ProfileRules values exactly.
 */
using Fentevex.Core.Contracts;
using NodaTime;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Fentevex.Core.Validation;

public static class ProfileRules
{
    public static IReadOnlyList<string> Languages { get; } = ["system", "de", "en"];
    public static IReadOnlyList<string> Themes { get; } = ["system", "light", "dark"];
}

public static class ProfileValidator
{
    public static IReadOnlyList<ValidationError> Validate(ProfileRequest request, IDateTimeZoneProvider zones)
    {
        var errors = new List<ValidationError>();

        // A blank id fails without a lookup.
        if (string.IsNullOrWhiteSpace(request.TimeZoneId) || zones.GetZoneOrNull(request.TimeZoneId) is null)
            errors.Add(new("TimeZoneId", "unknown_time_zone"));
        // Ordinal matching is case-sensitive, so "DE" or "Dark" is rejected.
        if (!ProfileRules.Languages.Contains(request.Language, StringComparer.Ordinal))
            errors.Add(new("Language", "invalid"));
        if (!ProfileRules.Themes.Contains(request.Theme, StringComparer.Ordinal))
            errors.Add(new("Theme", "invalid"));

        return errors;
    }
}
