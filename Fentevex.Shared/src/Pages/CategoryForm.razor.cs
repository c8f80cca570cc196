/*
 * Backs a page that either creates a measurement category or edits a stored one, depending on
 * whether the route carried an id. OnParametersSet resets the page state and then fills a mutable
 * FormModel from one of three sources: the stored category, a template named in the query, or
 * nothing, in which case the user is left to pick a template or call StartBlank. Event handlers
 * change that model in place and keep GoalFieldId pointing at one of the value editors. SaveAsync
 * turns the model into a CategoryDto, runs CategoryValidator, and keeps the grouped errors for the
 * markup. Only when there are no errors does it save through DataStore and navigate to the
 * category's page.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Fentevex.Core.Metering;
using Fentevex.Core.Validation;
using Fentevex.Shared.Localization;
using Fentevex.Shared.Services;
using NodaTime;

namespace Fentevex.Shared.Pages;

/// <summary>
/// Create or edit a measurement category — one page for both. A category carries one or more values, an optional goal,
/// an optional reminder and its chart settings; the input is checked with CategoryValidator before it is saved. The
/// reminder time is a wall-clock time without a time zone.
/// </summary>
[Route("/category/new")]
[Route("/category/{Id:guid}/edit")]
public partial class CategoryForm : ComponentBase
{
    /// <summary>A value being edited; turned into a FieldDto on save.</summary>
    private sealed class FieldModel
    {
        /// <summary>
        /// Each editor starts with a fresh id, which the edit path overwrites with the stored
        /// value's id. GoalFieldId and the saved goal refer to a value by this id.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();

        public string Name { get; set; } = string.Empty;

        public FieldType Type { get; set; }

        public string? Unit { get; set; }

        /// <summary>
        /// ToDto keeps this only for Number and MeterReading. For example, a Money value with
        /// Decimals 3 and a blank unit saves with 2 decimals and unit "€", while a YesNo value
        /// saves 0.
        /// </summary>
        public int Decimals { get; set; }

        public Aggregation Aggregation { get; set; }

        /// <summary>
        /// Currency falls back to "€" and always saves 2 decimals; only Float and Meter keep the
        /// chosen decimals; aggregation is only kept for Float, Currency and Timer, others save
        /// Aggregation.Sum.
        /// </summary>
        public FieldDto ToDto() => new(
            Id,
            Name.Trim(),
            Type,
            Type == FieldType.Money && string.IsNullOrWhiteSpace(Unit) ? "€" : Unit?.Trim(),
            Type is FieldType.Number or FieldType.MeterReading ? Decimals : Type == FieldType.Money ? 2 : 0,
            Type is FieldType.Number or FieldType.Money or FieldType.Duration ? Aggregation : Aggregation.Sum);
    }

    /// <summary>
    /// Mutable state behind the form's inputs. It starts with one empty value editor, so a fresh
    /// model always has a Fields[0].
    /// </summary>
    private sealed class FormModel
    {
        public string? Name { get; set; }

        public string? Description { get; set; }

        public string? Icon { get; set; } = IconCatalog.Default;

        public string? Color { get; set; } = ColorCatalog.Default;

        public bool NoteOnly { get; set; }

        public List<FieldModel> Fields { get; set; } = [new FieldModel()];

        public bool HasGoal { get; set; }

        /// <summary>
        /// The id of the FieldModel the goal measures. It stays Guid.Empty until StartBlank,
        /// ApplyTemplate or the edit path sets it.
        /// </summary>
        public Guid GoalFieldId { get; set; }

        public GoalDirection GoalDirection { get; set; }

        /// <summary>
        /// Null means no target was entered; SaveAsync then reports Goal.Target as required.
        /// </summary>
        public decimal? GoalTarget { get; set; }

        public PeriodUnit GoalPeriod { get; set; }

        public bool WarnOnGoalRisk { get; set; }

        public bool HasReminder { get; set; }

        public ReminderFrequency Frequency { get; set; }

        public LocalTime Time { get; set; }

        public IsoDayOfWeek DayOfWeek { get; set; }

        /// <summary>
        /// Saved only when Frequency is Monthly, just as DayOfWeek is saved only when it is Weekly.
        /// </summary>
        public int DayOfMonth { get; set; }

        public ChartKind Chart { get; set; }

        public PeriodUnit Period { get; set; }
    }

    /// <summary>
    /// The guid from the edit route. It is null on the /category/new address, which is what IsNew
    /// tests.
    /// </summary>
    [Parameter] public Guid? Id { get; set; }

    /// <summary>
    /// Read from ?template=. A key that matches no template leads to the template chooser instead.
    /// </summary>
    [SupplyParameterFromQuery(Name = "template")] public string? TemplateKey { get; set; }

    [Inject] private IStringLocalizer<AppStrings> L { get; set; } = null!;

    [Inject] private NavigationManager Navigation { get; set; } = null!;

    [Inject] private IClock Clock { get; set; } = null!;

    [Inject] private DataStore Store { get; set; } = null!;

    private bool IsNew => Id is null;

    /// <summary>
    /// The stored category in edit mode. Its id, sort order, archive flag and creation time are
    /// carried into the saved draft.
    /// </summary>
    private CategoryDto? existing;
    /// <summary>
    /// True while a new category waits for the user to pick a template or start blank.
    /// </summary>
    private bool choosingTemplate;
    private bool notFound;
    /// <summary>
    /// True only while SaveCategoryAsync is being awaited.
    /// </summary>
    private bool saving;
    private FormModel model = new();
    /// <summary>
    /// Maps each field path to the error codes from the last save attempt; an empty map shows no
    /// errors.
    /// </summary>
    private IReadOnlyDictionary<string, string[]> errors = new Dictionary<string, string[]>();

    /// <summary>
    /// Falls back to the first value and then to a blank editor, so the goal hint can always be
    /// formatted, even when the list has no matching id.
    /// </summary>
    private FieldDto GoalFieldDto =>
        (model.Fields.FirstOrDefault(f => f.Id == model.GoalFieldId) ?? model.Fields.FirstOrDefault() ?? new FieldModel()).ToDto();

    /// <summary>How the goal reads, recomputed as the inputs change.</summary>
    private string GoalHint => model.GoalTarget is { } target
        ? L["CategoryForm_GoalHint", $"{L[$"Goal_{model.GoalDirection}"].Value} {Display.Value(GoalFieldDto, target)} {Display.Per(L, model.GoalPeriod)}", Display.AggregationLabel(L, GoalFieldDto)].Value
        : L["CategoryForm_GoalHintEmpty"].Value;

    protected override void OnParametersSet()
    {
        // The same instance can move between the edit and new addresses, so nothing of the last
        // address carries over.
        existing = null;
        choosingTemplate = notFound = false;
        errors = new Dictionary<string, string[]>();
        if (IsNew)
        {
            // A template given by key is applied right away; otherwise the user picks one first.
            var template = CategoryTemplate.All.FirstOrDefault(t => t.Key == TemplateKey);
            if (template is not null)
            {
                ApplyTemplate(template);
            }
            else
            {
                choosingTemplate = true;
            }

            return;
        }

        // Id is not null here, because IsNew was false.
        existing = Store.Category(Id!.Value);
        if (existing is null)
        {
            notFound = true;
            return;
        }

        model = new FormModel
        {
            Name = existing.Name,
            Description = existing.Description,
            Icon = existing.Icon,
            Color = existing.Color,
            NoteOnly = existing.IsNoteOnly,
            Fields = existing.Fields.Select(f => new FieldModel
            {
                Id = f.Id,
                Name = f.Name,
                Type = f.Type,
                Unit = f.Unit,
                Decimals = f.Decimals,
                Aggregation = f.Aggregation,
            }).ToList(),
            HasGoal = existing.Goal is not null,
            GoalFieldId = existing.Goal?.FieldId ?? existing.Fields.FirstOrDefault()?.Id ?? Guid.Empty,
            GoalDirection = existing.Goal?.Direction ?? GoalDirection.AtLeast,
            GoalTarget = existing.Goal?.Target,
            GoalPeriod = existing.Goal?.Period ?? existing.Period,
            WarnOnGoalRisk = existing.WarnOnGoalRisk,
            HasReminder = existing.Reminder is not null,
            Frequency = existing.Reminder?.Frequency ?? ReminderFrequency.Daily,
            Time = existing.Reminder?.Time ?? new LocalTime(19, 0),
            DayOfWeek = existing.Reminder?.DayOfWeek ?? IsoDayOfWeek.Sunday,
            DayOfMonth = existing.Reminder?.DayOfMonth ?? 1,
            Chart = existing.Chart,
            Period = existing.Period,
        };

        // A stored note-only category has no values, so one empty editor is added to give the form
        // a Fields[0].
        if (model.Fields.Count == 0)
        {
            model.Fields.Add(new FieldModel());
        }
    }

    /// <summary>
    /// Discards any template. The goal points at the single editor that a new FormModel starts
    /// with.
    /// </summary>
    private void StartBlank()
    {
        model = new FormModel();
        model.GoalFieldId = model.Fields[0].Id;
        choosingTemplate = false;
    }

    /// <summary>
    /// Fills the form from a template the way the edit path fills it from a category: the name and the
    /// value names come from the template's texts.
    /// </summary>
    private void ApplyTemplate(CategoryTemplate template)
    {
        model = new FormModel
        {
            Name = L[$"Template_{template.Key}_Name"].Value,
            Icon = template.Icon,
            Color = template.Color,
            NoteOnly = template.Fields.Count == 0,
            Fields = template.Fields.Select(f => new FieldModel
            {
                Name = L[$"Template_{template.Key}_{f.NameKey}"].Value,
                Type = f.Type,
                Unit = f.Unit,
                Decimals = f.Decimals,
                Aggregation = f.Aggregation,
            }).ToList(),
            HasGoal = template.GoalDirection is not null,
            GoalDirection = template.GoalDirection ?? GoalDirection.AtLeast,
            GoalTarget = template.GoalTarget,
            GoalPeriod = template.Period,
            HasReminder = template.Reminder is not null,
            Frequency = template.Reminder?.Frequency ?? ReminderFrequency.Daily,
            Time = template.Reminder?.Time ?? new LocalTime(19, 0),
            DayOfWeek = template.Reminder?.DayOfWeek ?? IsoDayOfWeek.Sunday,
            DayOfMonth = template.Reminder?.DayOfMonth ?? 1,
            Chart = template.Chart,
            Period = template.Period,
        };

        // A template without values (notes only) still gets one empty editor, as the edit path does.
        if (model.Fields.Count == 0)
        {
            model.Fields.Add(new FieldModel());
        }

        model.GoalFieldId = model.Fields[0].Id;
        choosingTemplate = false;
    }

    /// <summary>
    /// Turning note-only on clears the goal. Turning it off leaves HasGoal false, so the user has
    /// to switch the goal back on.
    /// </summary>
    private void SetNoteOnly(bool noteOnly)
    {
        model.NoteOnly = noteOnly;
        if (noteOnly)
        {
            model.HasGoal = false;
        }
    }

    /// <summary>Switching to the currency type seeds "€"; other types keep what was typed.</summary>
    private static void SetType(FieldModel field, FieldType type)
    {
        field.Type = type;
        // Every type change resets the aggregation to Sum, so the choice made for the old type
        // does not carry over.
        field.Aggregation = Aggregation.Sum;
        if (type == FieldType.Money && string.IsNullOrWhiteSpace(field.Unit))
        {
            field.Unit = "€";
        }
    }

    private void AddField() => model.Fields.Add(new FieldModel());

    /// <summary>
    /// If the removed value was the goal's value, the goal moves to the first remaining value.
    /// </summary>
    private void RemoveField(int index)
    {
        var removed = model.Fields[index];
        model.Fields.RemoveAt(index);
        if (model.GoalFieldId == removed.Id)
        {
            model.GoalFieldId = model.Fields[0].Id;
        }
    }

    private void SetTime(string? value)
    {
        // The text is parsed with the invariant culture, so "7:30" becomes 07:30. Text that does
        // not parse leaves the previous time in place.
        if (TimeOnly.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, out var time))
        {
            model.Time = LocalTime.FromTimeOnly(time);
        }
    }

    /// <summary>
    /// Maps each value type to an icon name. Number and any type not listed get "activity".
    /// </summary>
    private static string TypeIcon(FieldType type) => type switch
    {
        FieldType.Money => "wallet",
        FieldType.YesNo => "check",
        FieldType.Duration => "timer",
        FieldType.MeterReading => "gauge",
        _ => "activity",
    };

    /// <summary>
    /// Returns the text "true" or "false" for the markup, depending on whether the last validation
    /// reported this field.
    /// </summary>
    private string Has(string field) => errors.ContainsKey(field) ? "true" : "false";

    private async Task SaveAsync()
    {
        // A note-only category saves no values. goalField is then null, so no goal is saved even
        // if HasGoal is still set.
        var fields = model.NoteOnly ? [] : model.Fields.Select(f => f.ToDto()).ToList();
        // A goal id that no longer matches any value falls back to the first value.
        var goalField = fields.FirstOrDefault(f => f.Id == model.GoalFieldId) ?? fields.FirstOrDefault();
        // With no target entered, the goal is built with -1; after validation, Goal.Target is
        // reported as required.
        var goal = model.HasGoal && goalField is not null
            ? new GoalDto(goalField.Id, model.GoalDirection, model.GoalTarget ?? decimal.MinusOne, model.GoalPeriod)
            : null;
        // Only the day that matches the frequency is kept, so a Daily reminder keeps neither day.
        var reminder = model.HasReminder
            ? new ReminderDto(
                model.Frequency,
                model.Time,
                model.Frequency == ReminderFrequency.Weekly ? model.DayOfWeek : null,
                model.Frequency == ReminderFrequency.Monthly ? model.DayOfMonth : null)
            : null;

        // One instant serves as both the update time and, for a new category, the creation time. A
        // new category's sort order is one past the current maximum: stored orders 0, 2 and 5 give
        // 6, and an empty store gives 0.
        var now = Clock.GetCurrentInstant();

        // A new category sorts after all existing ones.
        var draft = new CategoryDto(
            existing?.Id ?? Guid.NewGuid(),
            model.Name?.Trim() ?? string.Empty,
            string.IsNullOrWhiteSpace(model.Description) ? null : model.Description.Trim(),
            model.Icon,
            model.Color,
            fields,
            goal,
            model.Chart,
            model.Period,
            reminder,
            goal is not null && model.WarnOnGoalRisk,
            existing?.SortOrder ?? (Store.Categories.Count == 0 ? 0 : Store.Categories.Max(c => c.SortOrder) + 1),
            existing?.IsArchived ?? false,
            existing?.CreatedAt ?? now,
            now,
            0,
            false);

        // The validator checks the whole draft and reports each problem as a field path with a
        // code.
        var issues = CategoryValidator.Validate(draft).ToList();
        if (goal is not null && model.GoalTarget is null)
        {
            // A goal needs a target: whatever was reported about it is replaced by a single "required".
            issues.RemoveAll(e => e.Field == "Goal.Target");
            issues.Add(new ValidationError("Goal.Target", "required"));
        }

        // Codes are grouped per field path; for example, two issues on Name become one Name entry
        // holding both codes.
        errors = issues
            .GroupBy(e => e.Field)
            .ToDictionary(g => g.Key, g => g.Select(e => e.Code).ToArray());

        // Any error stops the save, so nothing is stored and the form stays open with its input.
        if (errors.Count > 0)
        {
            return;
        }

        // The saving flag brackets the awaited store call.
        saving = true;
        await Store.SaveCategoryAsync(draft);
        saving = false;
        // Both the new and the edit path end on the saved category's page, addressed by the
        // draft's id.
        Navigation.NavigateTo($"category/{draft.Id}");
    }
}
