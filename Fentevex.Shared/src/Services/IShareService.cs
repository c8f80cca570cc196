namespace Fentevex.Shared.Services;

/// <summary>
///     Hands text to the operating system's own sharing sheet (the Web Share API).  This is how
///     the app reaches SIGNAL, which is not a browser tab and so has no address you could paste –
///     but which shows up in the same sheet the phone already offers everywhere else.
///
///     No server anywhere knows your Signal profile: the text goes from the browser to the app
///     you choose, directly.
/// </summary>
public interface IShareService
{
    /// <summary>
    ///     Opens the sheet.  Returns false when there is nothing to share with (a desktop browser
    ///     without it) or when you close the sheet without choosing – closing is not a failure,
    ///     and the caller must not be told something went wrong when it did not.
    /// </summary>
    Task<bool> ShareAsync(string title, string text);
}
