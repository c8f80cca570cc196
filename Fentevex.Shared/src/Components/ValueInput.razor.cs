using System.Globalization;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Fentevex.Core.Metering;
using Fentevex.Shared.Localization;
using Microsoft.Extensions.Localization;

namespace Fentevex.Shared.Components;

/// <summary>
///     Input for one field, by its TYPE.  A Decimal keeps whatever precision it arrives with
///     (maybe 0.25 tons) and shows its unit; an Integer is whole; a Duration takes hours and
///     minutes; a Bool is yes or no.  The value is always shown in its display unit – the
///     server converts on the way in.
/// </summary>
public partial class ValueInput : ComponentBase
{
    private string text = string.Empty;
    private string hours = string.Empty;
    private string minutes = string.Empty;
    private bool parseError;

    // Last push we rendered from, so a few-millisecond poll of the same value doesn't clobber
    // in-flight input.
    private decimal? shown;
    private bool initialized;

    [Parameter] [EditorRequired] public FieldDto Field { get; set; } = null!;

    [Parameter] public decimal? Value { get; set; }

    [Parameter] public EventCallback<decimal?> ValueChanged { get; set; }

    [Parameter] public bool Invalid { get; set; }

    [Parameter] public string? Placeholder { get; set; }

    [Parameter] [EditorRequired] public string Id { get; set; } = string.Empty;

    /// <summary>
    ///     Id of the element that labels this input.  The label is linked with
    ///     aria-labelledby rather than a for attribute so the association can point at
    ///     more than one element; a for="" with no id is dead markup.
    /// </summary>
    [Parameter] [EditorRequired] public string LabelId { get; set; } = string.Empty;

    [Inject] private IStringLocalizer<AppStrings> L { get; set; } = null!;

    protected override void OnParametersSet()
    {
        // Render only on a genuine change.  The first seed always lands, even a null one, so
        // the box next to a Required field is never left blank.
        if (initialized && shown == Value)
            return;

        initialized = true;
        shown = Value;
        parseError = false;
        text = Value?.ToString("0.####", CultureInfo.CurrentCulture) ?? string.Empty;

        // A Duration value is whole minutes; e.g. 125.4 rounds to 125, shown as hours "2" and
        // minutes "05".
        var total = Value is { } v ? (long)Math.Round(v) : (long?)null;
        // Integer division, so 59 minutes gives hours "0".
        hours = total is { } t ? (t / 60).ToString(CultureInfo.CurrentCulture) : string.Empty;
        minutes = total is { } m ? (m % 60).ToString("00", CultureInfo.CurrentCulture) : string.Empty;
    }

    private Task SetAsync(decimal? value)
    {
        // The first callback arrives before the framework applies the new parameter, so OnParametersSet
        // above would render from the OLD value and blank the box until the next pass.  Recording the
        // value here means that re-render is recognised as ours and the text survives.
        shown = value;
        return ValueChanged.InvokeAsync(value);
    }

    private Task OnTextAsync(string? input)
    {
        text = input ?? string.Empty;
        if (string.IsNullOrWhiteSpace(text))
        {
            parseError = false;
            return SetAsync(null);
        }

        // Accept either separator, so 0,6 and 0.6 enter the same way.
        if (TryParse(text, out var parsed))
        {
            parseError = false;
            return SetAsync(parsed);
        }

        // The stored value is cleared rather than kept at the last good number, so an unreadable
        // entry never saves a stale reading.
        parseError = true;
        return SetAsync(null);
    }

    private Task OnDurationAsync(string? h, string? m)
    {
        if (h is not null) hours = h;
        if (m is not null) minutes = m;

        if (string.IsNullOrWhiteSpace(hours) && string.IsNullOrWhiteSpace(minutes)) return SetAsync(null);

        // Unparsable or negative parts count as zero, so "abc" h and 30 min saves 30; an empty
        // hours box beside filled minutes is taken as 0 hours.
        var wholeHours = int.TryParse(hours, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedHours) ? Math.Max(0, parsedHours) : 0;
        var wholeMinutes = int.TryParse(minutes, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedMinutes) ? Math.Max(0, parsedMinutes) : 0;
        // Whole minutes: 2 h 15 min becomes 135.
        return SetAsync(wholeHours * 60 + wholeMinutes);
    }

    /// <summary>
    ///     Parses a number typed in either culture.  All canonical math is Decimal – a double
    ///     anywhere in the chain would reintroduce 0.1 + 0.2 ≠ 0.3.
    /// </summary>
    public static bool TryParse(string input, out decimal value)
    {
        // Ordinary and non-breaking spaces are dropped first, so "1 234,5" parses like "1234,5".
        var s = input.Trim().Replace(" ", string.Empty, StringComparison.Ordinal).Replace("\u00A0", string.Empty, StringComparison.Ordinal);

        // LastIndexOf finds the rightmost of each sign; its position decides which one is decimal.
        var comma = s.LastIndexOf(',');
        var dot = s.LastIndexOf('.');
        if (comma >= 0 && dot >= 0)
        {
            // Both present: the LAST one is the decimal separator.  "1.234,56" and "1,234.56" are unambiguous…
            var decimalSign = comma > dot ? ',' : '.';
            var groupSign = decimalSign == ',' ? "." : ",";
            s = s.Replace(groupSign, string.Empty, StringComparison.Ordinal);
            s = s.Replace(decimalSign, '.');
        }
        else if (comma >= 0)
        {
            // …a lone comma is the decimal separator when there is exactly one of them; several
            // commas are grouping: 1,000,000.
            s = s.Count(c => c == ',') == 1 ? s.Replace(',', '.') : s.Replace(",", string.Empty, StringComparison.Ordinal);
        }
        else if (s.Count(c => c == '.') > 1)
        {
            // Several dots are grouping: 1.000.000.
            s = s.Replace(".", string.Empty, StringComparison.Ordinal);
        }

        // No thousands or exponent styles are allowed, so anything still holding a stray separator
        // or letter fails and sets parseError.
        return decimal.TryParse(s, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value);
    }
}
