namespace Fentevex.Shared.Localization;

/// <summary>
/// Localization accessor, registered as a DI singleton.
/// </summary>
public sealed class AppStrings
{
    /// <summary>Creates the accessor.</summary>
    public AppStrings()
    {
    }
}
