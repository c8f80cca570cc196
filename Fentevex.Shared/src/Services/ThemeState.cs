using Microsoft.JSInterop;
using Syncfusion.Blazor;

namespace Fentevex.Shared.Services;

/// <summary>
/// The UI's resolved color scheme, so charts always match the active theme.
///
/// The mode is applied explicitly via <see cref="Set"/>, and the host may push
/// color-scheme changes into <see cref="OnColorSchemeChanged"/>. Charts and
/// surfaces re-render reactively via <see cref="Changed"/>.
/// </summary>
public sealed class ThemeState
{
    /// <summary>Raised when the effective dark/light state changes.</summary>
    public event Action? Changed;

    /// <summary>Whether the UI is currently rendering dark.</summary>
    public bool IsDark { get; private set; }

    /// <summary>The palette matching <see cref="IsDark"/>.</summary>
    public ChartPalette Palette => this.IsDark ? ChartPalette.Dark : ChartPalette.Light;

    /// <summary>
    /// Set the effective mode explicitly.
    /// </summary>
    /// <param name="dark"><c>true</c> for dark, <c>false</c> for light.</param>
    public void Set(bool dark)
    {
        // Unchanged mode raises no event, so repeated host pushes cause no re-render.
        if (dark == this.IsDark) return;

        this.IsDark = dark;
        this.Changed?.Invoke();
    }

    /// <summary>
    /// The JS → .NET push for color-scheme changes; applies the reported mode.
    /// </summary>
    /// <param name="dark"><c>true</c> when the OS prefers dark.</param>
    [JSInvokable]
    public void OnColorSchemeChanged(bool dark) => this.Set(dark);
}
