namespace Fentevex.Core.Validation;

/// <summary>
/// Stable, non-localized validation codes. The server returns these; each client maps
/// them to its own localized text. Failures are per field, never a single blob.
/// </summary>
public static class ValidationCodes
{
    /// <summary>
    /// Clients match these exact strings, so renaming a value breaks their translations.
    /// </summary>
    public const string Required = "required";
    public const string TooLong = "too_long";
    public const string TooMany = "too_many";
    public const string Duplicate = "duplicate";
    public const string InvalidIcon = "invalid_icon";
    public const string InvalidColor = "invalid_color";
    public const string UnknownTimeZone = "unknown_time_zone";
    public const string UnknownField = "unknown_field";
    public const string OutOfRange = "out_of_range";
    public const string NotApplicable = "not_applicable";
    public const string Invalid = "invalid";
    public const string InvalidEndpoint = "invalid_endpoint";
}
