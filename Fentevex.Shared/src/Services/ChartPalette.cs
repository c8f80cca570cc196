using Syncfusion.Blazor;

namespace Fentevex.Shared.Services;

/// <summary>
/// Chart colors for the active theme (light or dark).
///
/// Syncfusion's <see cref="ChartTheme"/> covers the library chrome; the colors
/// charts paint themselves come from this palette, so re-skinning a chart means
/// returning the matching palette.
/// </summary>
/// <param name="IsDark">Whether this is the dark palette.</param>
public sealed record ChartPalette(bool IsDark)
{
    /// <summary>Light palette — the default, so charts render themed on paint.</summary>
    public static ChartPalette Light { get; } = new(IsDark: false);

    /// <summary>Dark palette.</summary>
    public static ChartPalette Dark { get; } = new(IsDark: true);

    /// <summary>The Syncfusion theme that identifies the mode (library chrome).</summary>
    public Theme ChartTheme => this.IsDark ? Theme.Fluent2Dark : Theme.Fluent2;

    /// <summary>Axis labels, legend text and the painted text color (#6A7879 light / #9DABAC dark).</summary>
    public string Text => this.IsDark ? "#9DABAC" : "#6A7879";

    /// <summary>Gridlines (#EAEFF0 light / #1D3C42 dark).</summary>
    public string GridLine => this.IsDark ? "#1D3C42" : "#EAEFF0";

    /// <summary>Muted elements (#CFD8D9 light / #2B4E54 dark).</summary>
    public string Muted => this.IsDark ? "#2B4E54" : "#CFD8D9";

    /// <summary>Goal line (#BE5900 light / #F08A3A dark).</summary>
    public string Goal => this.IsDark ? "#F08A3A" : "#BE5900";

    /// <summary>Trend line (#14385F light / #E2E7EB dark).</summary>
    public string Trend => this.IsDark ? "#E2E7EB" : "#14385F";

    /// <summary>Progress-bar track (#EAEFF0 light / #1D3C42 dark), the gridlines' tone.</summary>
    public string Track => this.IsDark ? "#1D3C42" : "#EAEFF0";

    /// <summary>Success accent (#007C25 light / #5FC27E dark).</summary>
    public string Success => this.IsDark ? "#5FC27E" : "#007C25";

    /// <summary>Warning accent (#7C6A00 light / #D9C24A dark).</summary>
    public string Warning => this.IsDark ? "#D9C24A" : "#7C6A00";

    /// <summary>Danger accent (#A70000 light / #E06666 dark).</summary>
    public string Danger => this.IsDark ? "#E06666" : "#A70000";

    /// <summary>
    /// One chart's accent, by string key.
    ///  Light: navy #14385F, orange #BE5900, blue #0061A7,
    ///  gold #7C6A00, teal #0E644E, red #A70000, slate #46595B;
    ///  Dark: navy #8A9CAF, orange #F08A3A, blue #5AA7E0,
    ///  gold #D9C24A, teal #6CC4AC, red #E06666, slate #9DABAC.
    /// Any other key gets #1D9274 light / #3FB894 dark.
    /// </summary>
    public string Accent(string key) => key switch
    {
        "navy" => this.IsDark ? "#8A9CAF" : "#14385F",
        "orange" => this.IsDark ? "#F08A3A" : "#BE5900",
        "blue" => this.IsDark ? "#5AA7E0" : "#0061A7",
        "gold" => this.IsDark ? "#D9C24A" : "#7C6A00",
        "teal" => this.IsDark ? "#6CC4AC" : "#0E644E",
        "red" => this.IsDark ? "#E06666" : "#A70000",
        "slate" => this.IsDark ? "#9DABAC" : "#46595B",
        _ => this.IsDark ? "#3FB894": "#1D9274",
    };

    /// <summary>
    /// Series colors: the given accent first, then the other palette accents
    /// in their fixed order.
    /// </summary>
    public IReadOnlyList<string> Series(string accent)
    {
        // "green" has no case in Accent, so it yields the default accent colour.
        string[] all = ["navy", "orange", "blue", "green", "gold", "teal", "red", "slate"];

        // The chosen accent is removed only by exact key match; an unknown accent is not in the
        // list, so the result has nine colours with the default colour appearing twice (first and
        // for "green"). A named accent gives eight.
        return [this.Accent(accent), .. all.Where(key => key != accent).Select(this.Accent)];
    }
}
