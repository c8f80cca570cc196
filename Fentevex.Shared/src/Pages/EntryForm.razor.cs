using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Fentevex.Core.Analytics;
using Fentevex.Core.Metering;
using Fentevex.Core.Validation;
using Fentevex.Shared.Components;
using Fentevex.Shared.Localization;
using Fentevex.Shared.Services;
using NodaTime;

namespace Fentevex.Shared.Pages;

/// <summary>
/// Create or edit one reading. With a category id the form starts on that category; without one it
/// starts on the only active category, or first asks which category the entry belongs to. The layout
/// is rendered from the category's field list, so a field added later shows up here with no code change.
/// </summary>
/// <remarks>
/// Field values live in a dictionary keyed by <see cref="FieldDto.Id"/>, not in separate <c>@bind</c>d
/// lines, so any number of fields - including ones added in the future - follow the same path.
/// </remarks>
[Route("/entry/new")]
[Route("/entry/{Id:guid}")]
public partial class EntryForm : ComponentBase
{
    [Inject] private IStringLocalizer<AppStrings> L { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private IClock Clock { get; set; } = default!;
    [Inject] private FentevexSession Session { get; set; } = default!;
    [Inject] private DataStore Store { get; set; } = default!;

    /// <summary>
    /// Field values keyed by field id. <see cref="OnParametersSet"/> fills it from <see cref="existing"/>
    /// when editing and empties it for a new entry.
    /// </summary>
    private Dictionary<Guid, decimal?> values = new();

    /// <summary>An entry to edit; absent to create a new one. Set by the route.</summary>
    [Parameter] public Guid? Id { get; set; }

    /// <summary>
    /// The category to start on. Only meaningful for a new entry: it lets the dashboard's big "+"
    /// button go straight to the form, skipping the choice page. Ignored when editing (the entry
    /// knows its own category). Without it, the form starts on the only active category when there
    /// is exactly one, and otherwise asks.
    /// </summary>
    [SupplyParameterFromQuery(Name = "category")] public Guid? CategoryId { get; set; }

    private bool IsNew => !Id.HasValue;

    /// <summary>
    /// Where "back" and "cancel" return to: the category's detail page when the entry is already
    /// assigned to one, otherwise the start page.
    /// </summary>
    private string BackUrl => category is null ? string.Empty : $"category/{category.Id}";

    /// <summary>The category's entries other than the one being edited; empty while no category is set.</summary>
    private IReadOnlyList<EntryDto> OtherEntries => category is null
        ? new List<EntryDto>()
        : Store.EntriesOf(category.Id).Where(e => e.Id != existing?.Id).ToList();

    private CategoryDto? category;
    private EntryDto? existing;
    private LocalDateTime timestamp;
    private string? comment;
    private bool notFound;
    private bool saving;
    private bool confirmDelete;

    /// <summary>Badges earned by the last save; the dialog shows while this is not empty.</summary>
    private List<Badge> newBadges = new();

    /// <summary>
    /// Field id to messages, in the shape <c>&lt;FieldError&gt;</c> expects. Keys mirror property paths:
    /// <c>Timestamp</c>, <c>Values.&lt;field id&gt;</c>, and <c>Values</c> for whole-set problems.
    /// </summary>
    private IReadOnlyDictionary<string, string[]> errors = new Dictionary<string, string[]>();

    /// <summary>Runs when the route is matched and again when the query string changes.</summary>
    protected override void OnParametersSet()
    {
        // Cleared on every parameter pass so messages from a previous entry or category never
        // carry over to the one now shown.
        errors = new Dictionary<string, string[]>();

        if (!IsNew)
        {
            existing = Store.Entry(Id!.Value);
            category = existing is null ? null : Store.Category(existing.CategoryId);

            // Edit a copy of the stored values, so "cancel" leaves the list untouched.
            notFound = existing is null || category is null;
            if (existing is not null)
            {
                timestamp = existing.Timestamp;
                // This assumes the stored values hold each field id at most once, because
                // ToDictionary throws on a duplicate key.
                values = existing.Values.ToDictionary(v => v.FieldId, v => (decimal?)v.Value);
                comment = existing.Comment;
            }

            return;
        }

        existing = null;
        category = CategoryId is { } id ? Store.Category(id)
            // Nothing in the link: still skip the chooser when there is nothing to choose from.
            : Store.ActiveCategories.Count == 1 ? Store.ActiveCategories[0]
            : null;

        // Fresh, blank form stamped with the current time, to the minute.
        LocalDateTime now = Session.Now;
        // Seconds and sub-seconds are dropped to match the input's step of 60; for example
        // 14:37:52.4 becomes 14:37.
        timestamp = new LocalDateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute);
        values = new Dictionary<Guid, decimal?>();
        comment = null;
    }

    /// <summary>Updates the timestamp from the browser's <c>datetime-local</c> value.</summary>
    private void SetTimestamp(string? value)
    {
        // An empty or unparsable browser value leaves the previous timestamp in place rather than
        // clearing it.
        if (DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out DateTime parsed))
        {
            timestamp = LocalDateTime.FromDateTime(parsed);
        }
    }

    /// <summary>Records one field's value; <c>null</c> means no value.</summary>
    private void SetValue(FieldDto field, decimal? value)
    {
        values[field.Id] = value;
    }

    /// <summary>
    /// A meter field's placeholder: the most recent reading of that field among the category's other
    /// entries. Null for every other field type and for a category with no readings of that field yet -
    /// there is nothing to suggest then.
    /// </summary>
    /// <remarks>
    /// The entry being edited is left out. The value is shown without its unit.
    /// </remarks>
    private string? Placeholder(FieldDto field)
    {
        if (field.Type != FieldType.MeterReading)
        {
            return null;
        }

        IReadOnlyList<Reading> readings = Series.Readings(field, OtherEntries);
        // Series.Readings is taken to return readings oldest first, so the last item is the most
        // recent one.
        return readings.Count == 0 ? null : Display.ValueWithoutUnit(field, readings[readings.Count - 1].Value);
    }

    /// <summary>The <c>aria-invalid</c> value for a field: "true" when it has an error.</summary>
    private string Has(string field)
    {
        return errors.ContainsKey(field) ? "true" : "false";
    }

    private async Task SaveAsync()
    {
        // With no category chosen there is nothing to validate against, so a save does nothing.
        if (category is null)
        {
            return;
        }

        // An edit keeps its existing id so the store replaces that entry; a new entry gets a fresh
        // id.
        EntryDto candidate = new(
            existing?.Id ?? Guid.NewGuid(),
            category.Id,
            timestamp,
            string.IsNullOrWhiteSpace(comment) ? null : comment.Trim(),
            category.Fields
                .Where(f => values.GetValueOrDefault(f.Id).HasValue)
                .Select(f => new EntryValueDto(f.Id, values[f.Id]!.Value))
                .ToList(),
            Clock.GetCurrentInstant());

        // Validation codes are grouped by field key, so one field with two problems gets both
        // codes in a single array, for example "Timestamp" mapping to two codes.
        errors = EntryValidator.Validate(candidate, category)
            .GroupBy(e => e.Field)
            .ToDictionary(g => g.Key, g => g.Select(e => e.Code).ToArray());

        if (errors.Count > 0)
        {
            // Stay in the form: keep what the user typed and show what is wrong.
            return;
        }

        saving = true;

        // Compare badges before and after - that is how a newly earned one is spotted.
        LocalDateTime now = Session.Now;
        var before = Achievements.Summarize(Store.Categories, Store.AllEntries, now)
            .Badges.Where(b => b.IsEarned).Select(b => b.Key).ToHashSet();

        await Store.SaveEntryAsync(candidate);

        // Only badges whose key was not earned before count as new; if saving makes a badge no
        // longer earned, nothing is reported for it.
        newBadges = Achievements.Summarize(Store.Categories, Store.AllEntries, now)
            .Badges.Where(b => b.IsEarned && !before.Contains(b.Key)).ToList();
        // Saving is reset before navigating or showing the dialog, so the submit button is usable
        // again if the page stays.
        saving = false;

        // Celebrate first, then leave: the dialog is the reward, and it sits on top of the screen
        // the user is about to see again. With nothing new to report, leave straight away.
        if (newBadges.Count == 0)
        {
            Navigation.NavigateTo(BackUrl);
        }
    }

    /// <summary>Dismisses the badge dialog and leaves the form.</summary>
    private void ContinueAfterBadge()
    {
        newBadges = new List<Badge>();
        Navigation.NavigateTo(BackUrl);
    }

    private async Task DeleteAsync()
    {
        // If the entry has already disappeared, the delete is skipped and the form still closes.
        if (existing is not null)
        {
            await Store.DeleteEntryAsync(existing.Id);
        }

        confirmDelete = false;
        Navigation.NavigateTo(BackUrl);
    }
}
