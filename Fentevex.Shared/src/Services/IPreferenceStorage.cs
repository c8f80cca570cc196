namespace Fentevex.Shared.Services;

/// <summary>
///     Where a preference lives.  The point is to have exactly one place to change if the
///     choice ever needs to live on the server instead.
/// </summary>
public interface IPreferenceStorage
{
    /// <summary>
    /// Null when the preference has never been set.
    /// </summary>
    Task<string?> GetAsync(string key);

    /// <summary>
    /// Stores the value for the key; a null value is accepted.
    /// </summary>
    Task SetAsync(string key, string? value);
}
