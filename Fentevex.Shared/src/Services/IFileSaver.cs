namespace Fentevex.Shared.Services;

/// <summary>
///     Hands a file to the user's downloads.  Blazor prerenders on the server where JavaScript
///     does not exist, so the save runs in the browser.
/// </summary>
public interface IFileSaver
{
    /// <summary>
    ///     Hands the user a text file.
    /// </summary>
    Task SaveAsync(string fileName, string contentType, string content);

    /// <summary>
    ///     Hands the user a binary file, already encoded (a PDF, an image).
    /// </summary>
    Task SaveAsync(string fileName, string contentType, byte[] content);
}
