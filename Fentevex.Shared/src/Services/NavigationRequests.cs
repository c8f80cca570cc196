namespace Fentevex.Shared.Services;

/// <summary>
/// A request to switch to a screen from elsewhere, for components that render rather than navigate.
/// The shell listens for the request and navigates on its behalf; a screen mounted before that listens
/// picks the pending request up while it initializes.
/// </summary>
public sealed class NavigationRequests
{
  /// <summary>
  /// Holds at most one request; a newer one replaces an older one not yet taken.
  /// </summary>
  private string? pending;

  /// <summary>
  /// An absolute path only, so that no caller can turn the request into an open redirect.
  /// </summary>
  public void Request(string path)
  {
    // "//host" would be read as another site, so only single-slash paths are accepted; anything
    // else is dropped silently.
    if (!path.StartsWith('/') || path.StartsWith("//", StringComparison.Ordinal))
      return;

    pending = path;
    Requested?.Invoke();
  }

  /// <summary>Takes the pending request, if any; its being taken is what stops it being acted on twice.</summary>
  public string? TakePending()
  {
    var result = pending;
    pending = null;
    return result;
  }

  public event Action? Requested;
}
