namespace Fentevex.Shared.Services;

/// <summary>
///     The drafting area and its copy of the last catalog, kept in the browser when the API
///     isn't reachable.
/// </summary>
public interface ILocalStore
{
    /// <summary>
    /// Null when nothing is stored under the key.
    /// </summary>
    Task<string?> ReadAsync(string key);

    /// <summary>
    /// Overwrites any value already under the key.
    /// </summary>
    Task WriteAsync(string key, string value);

    /// <summary>
    /// Removes the key's value.
    /// </summary>
    Task DeleteAsync(string key);
}
