using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Fentevex.Shared.Localization;
using NodaTime;
using NodaTime.TimeZones;

namespace Fentevex.Shared.Components;

// A text input rather than a <select>: a dropdown of every zone identifier
// means an awkward scroll to find "Asia/Tokyo" on a phone. A datalist keeps
// the suggestion list while still accepting a value that is not in it.
public partial class TimeZonePicker
{
    [Parameter, EditorRequired]
    public string Id { get; set; } = string.Empty;

    [Parameter]
    public string? Value { get; set; }

    [Parameter]
    public EventCallback<string?> ValueChanged { get; set; }

    /// <summary>
    /// Built once per process. UTC is appended because it has no location entry, then duplicates
    /// are removed and the list sorted ordinally.
    /// </summary>
    static readonly IReadOnlyList<string> Zones = TzdbDateTimeZoneSource.Default.ZoneLocations
        .Select(location => location.ZoneId)
        .Append("UTC")
        .Distinct(StringComparer.Ordinal)
        .Order(StringComparer.Ordinal)
        .ToList();

    [Inject]
    IClock Clock { get; set; } = null!;

    [Inject]
    IStringLocalizer<AppStrings> L { get; set; } = null!;

    /// <summary>
    /// Trimmed so pasted spaces do not stop an otherwise valid zone from matching. Unknown ids are
    /// passed on unchanged; the hint only appears for zones Tzdb recognises.
    /// </summary>
    Task OnChange(ChangeEventArgs e) => ValueChanged.InvokeAsync(e.Value?.ToString()?.Trim());
}
