/*
 * Renders the category list page as a hand-written render tree, not Razor markup. It reads
 * categories and entry counts from the injected DataStore and narrows them with a search text and
 * an active/archived switch. When the whole list is shown unfiltered, it offers up/down buttons
 * that renumber SortOrder through the store. It subscribes to Store.Changed in OnInitialized and
 * unsubscribes in Dispose, so any store change redraws the page.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Fentevex.Core.Metering;
using Fentevex.Shared.Components;
using Fentevex.Shared.Localization;
using Fentevex.Shared.Services;

namespace Fentevex.Shared.Pages;

[Route("/categories")]
public class Categories : ComponentBase, IDisposable
{
    [Inject] private IStringLocalizer<AppStrings> L { get; set; } = default!;
    [Inject] private FentevexSession Session { get; set; } = default!;
    [Inject] private DataStore Store { get; set; } = default!;

    private string query = string.Empty;
    private bool showArchived = false;

    /// <summary>Sort order only means something on the current, unfiltered list.</summary>
    private bool Reorderable => !showArchived && string.IsNullOrWhiteSpace(query);

    /// <summary>
    /// Each read rebuilds the list from Store.Categories. Only categories whose archived flag
    /// equals showArchived are kept, and then only those whose name contains the trimmed query,
    /// ignoring case under the current culture. A blank or whitespace query keeps every name, so "
    /// tea " matches "Green Tea".
    /// </summary>
    private IReadOnlyList<CategoryDto> Visible => [.. Store.Categories
        .Where(c => c.IsArchived == showArchived)
        .Where(c => string.IsNullOrWhiteSpace(query) || c.Name.Contains(query.Trim(), StringComparison.CurrentCultureIgnoreCase))];

    /// <summary>
    /// Paired with the unsubscribe in Dispose, so a disposed page is no longer called back by the
    /// store.
    /// </summary>
    protected override void OnInitialized() => Store.Changed += OnChanged;

    /// <summary>
    /// Builds the short type label for a row from the number of fields. No fields gives the note
    /// label, and one field gives the label keyed by that field's type. Two or more give the
    /// dimensions text, so three fields format "Categories_Dimensions" with 3.
    /// </summary>
    private string Describe(CategoryDto category)
    {
        var fields = category.Fields.Count;
        return fields switch
        {
            0 => L["FieldType_Note"],
            1 => L[$"FieldType_{category.Fields[0].Type}"],
            _ => L["Categories_Dimensions", fields],
        };
    }

    /// <summary>
    /// Swaps a category with its neighbour in the visible order, then renumbers every visible
    /// category from 0. The buttons that call this are only rendered while Reorderable is true, so
    /// the visible list is then the full active list.
    /// </summary>
    private async Task MoveAsync(CategoryDto category, int direction)
    {
        var visible = Visible.ToList();
        var here = visible.FindIndex(c => c.Id == category.Id);
        var there = here + direction;
        // Stops when the category is no longer visible or the move would leave the list, for
        // example moving the first row up (0 + -1 = -1).
        if (here < 0 || there < 0 || there >= visible.Count) return;

        (visible[here], visible[there]) = (visible[there], visible[here]);

        // Only changed positions are saved. For A(0), B(1), C(2), moving C up gives A, C, B, so C
        // is saved with 1 and B with 2, while A is left alone. Positions that were not 0-based and
        // consecutive are closed up here as well.
        for (var i = 0; i < visible.Count; i++)
            if (visible[i].SortOrder != i) await Store.SaveCategoryAsync(visible[i] with { SortOrder = i });
    }

    /// <summary>
    /// The store event is routed through InvokeAsync so the re-render runs on the component's
    /// dispatcher, whatever thread raised the event.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    public void Dispose() => Store.Changed -= OnChanged;

    /// <summary>
    /// Uses three sequence numbers, sequence to sequence + 2, so callers skip ahead. For example,
    /// the header icon at 19 takes 19–21 and the next call uses 22.
    /// </summary>
    private static void AddIcon(RenderTreeBuilder builder, int sequence, string name, int size)
    {
        builder.OpenComponent<Icon>(sequence);
        builder.AddComponentParameter(sequence + 1, "Name", name);
        builder.AddComponentParameter(sequence + 2, "Size", size);
        builder.CloseComponent();
    }

    /// <summary>
    /// The sequence numbers are fixed literals for each source position, which the renderer uses to
    /// diff one render against the next. Numbers reused inside loops and conditionals keep that
    /// mapping.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, L["Nav_Categories"].Value);
            title.AddMarkupContent(3, " · FenteVex");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\n");

        // Header with title, count and the desktop "new" button.
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "page-header");
        builder.OpenElement(7, "div");
        builder.OpenElement(8, "h1");
        builder.AddAttribute(9, "class", "page-title");
        builder.AddContent(10, L["Categories_Title"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(11, "\n");
        builder.OpenElement(12, "p");
        builder.AddAttribute(13, "class", "page-subtitle");
        builder.AddContent(14, L["Categories_Count", Store.ActiveCategories.Count].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(15, "\n");
        builder.OpenElement(16, "a");
        builder.AddAttribute(17, "class", "btn btn-primary btn-small only-desktop");
        builder.AddAttribute(18, "href", "category/new");
        AddIcon(builder, 19, "plus", 18);
        builder.AddContent(22, L["Categories_New"].Value);
        builder.CloseElement();
        builder.CloseElement();

        // With no categories at all, archived or not, only the header and an empty-state card are
        // drawn. The early return also skips the toolbar, the list and the mobile "new" button.
        if (Store.Categories.Count == 0)
        {
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "card empty-state");
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "empty-state__icon");
            AddIcon(builder, 27, "gauge", 26);
            builder.CloseElement();
            builder.AddMarkupContent(30, "\n");
            builder.OpenElement(31, "h2");
            builder.AddAttribute(32, "class", "empty-state__title");
            builder.AddContent(33, L["Dashboard_EmptyTitle"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(34, "\n");
            builder.OpenElement(35, "p");
            builder.AddAttribute(36, "class", "empty-state__text");
            builder.AddContent(37, L["Dashboard_EmptyText"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(38, "\n");
            builder.OpenElement(39, "a");
            builder.AddAttribute(40, "class", "btn btn-primary");
            builder.AddAttribute(41, "href", "category/new");
            AddIcon(builder, 42, "plus", 18);
            builder.AddContent(45, L["Categories_New"].Value);
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        // Toolbar: search box and active/archived switch.
        builder.OpenElement(46, "div");
        builder.AddAttribute(47, "class", "list-toolbar");
        builder.OpenElement(48, "label");
        builder.AddAttribute(49, "class", "search");
        AddIcon(builder, 50, "search", 18);
        builder.AddMarkupContent(53, "\n");
        builder.OpenElement(54, "span");
        builder.AddAttribute(55, "class", "visually-hidden");
        builder.AddContent(56, L["Categories_Search"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(57, "\n");
        builder.OpenElement(58, "input");
        builder.AddAttribute(59, "class", "input search__input");
        builder.AddAttribute(60, "type", "search");
        builder.AddAttribute(61, "placeholder", L["Categories_Search"].Value);
        // The input shows the current query, and the oninput binder writes every keystroke back
        // into query. That triggers a re-render and so refilters Visible as the user types.
        builder.AddAttribute(62, "value", BindConverter.FormatValue(query));
        builder.AddAttribute(63, "oninput", EventCallback.Factory.CreateBinder(this, value => query = value, query));
        // Tells the renderer that the oninput handler above keeps the value attribute up to date.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(64, "\n");
        builder.OpenElement(65, "div");
        builder.AddAttribute(66, "class", "segmented");
        builder.AddAttribute(67, "role", "radiogroup");
        builder.AddAttribute(68, "aria-label", L["Categories_Filter"].Value);

        builder.OpenElement(69, "label");
        // When this option is not selected the expression adds null, so the class is just the base
        // class with a trailing space.
        builder.AddAttribute(70, "class", "segmented__option " + (!showArchived ? "is-selected" : null));
        builder.OpenElement(71, "input");
        builder.AddAttribute(72, "type", "radio");
        // Both radios share the name "filter", so the browser treats them as one group. Each
        // onchange sets showArchived directly instead of reading the event value.
        builder.AddAttribute(73, "name", "filter");
        builder.AddAttribute(74, "checked", !showArchived);
        builder.AddAttribute(75, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => { showArchived = false; }));
        builder.CloseElement();
        builder.AddContent(76, L["Categories_Active"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(77, "\n");

        builder.OpenElement(78, "label");
        builder.AddAttribute(79, "class", "segmented__option " + (showArchived ? "is-selected" : null));
        builder.OpenElement(80, "input");
        builder.AddAttribute(81, "type", "radio");
        builder.AddAttribute(82, "name", "filter");
        builder.AddAttribute(83, "checked", showArchived);
        builder.AddAttribute(84, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => { showArchived = true; }));
        builder.CloseElement();
        builder.AddContent(85, L["Categories_Archived"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The message depends on the active switch: the archived view says there are none
        // archived, and the active view uses the no-match text.
        if (Visible.Count == 0)
        {
            builder.OpenElement(86, "p");
            builder.AddAttribute(87, "class", "field-hint list-empty");
            builder.AddContent(88, L[showArchived ? "Categories_NoArchived" : "Categories_NoMatch"].Value);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(89, "ul");
            builder.AddAttribute(90, "class", "card category-rows");
            // Pairs each category with its position so the first and last rows can disable their
            // up and down buttons.
            foreach (var (category, index) in Visible.Select((c, i) => (c, i)))
            {
                // Fetched once for each row, and only its count is shown.
                var entries = Store.EntriesOf(category.Id);

                builder.OpenElement(91, "li");
                builder.AddAttribute(92, "class", "category-row");
                // Keying by category id lets the renderer move existing row elements when the
                // order changes, instead of rewriting their content in place.
                builder.SetKey(category.Id);

                builder.OpenElement(93, "a");
                builder.AddAttribute(94, "class", "category-row__link");
                builder.AddAttribute(95, "href", $"category/{category.Id}");
                builder.OpenComponent<CategoryIcon>(96);
                builder.AddComponentParameter(97, "Icon", category.Icon);
                builder.AddComponentParameter(98, "Color", category.Color);
                builder.CloseComponent();
                builder.AddMarkupContent(99, "\n");
                builder.OpenElement(100, "span");
                builder.AddAttribute(101, "class", "category-row__body");
                builder.OpenElement(102, "span");
                builder.AddAttribute(103, "class", "category-row__name");
                builder.AddContent(104, category.Name);
                builder.CloseElement();
                builder.AddMarkupContent(105, "\n");
                builder.OpenElement(106, "span");
                builder.AddAttribute(107, "class", "category-row__meta");
                builder.AddContent(108, Describe(category));
                builder.AddMarkupContent(109, " · ");
                builder.AddContent(110, L["Categories_Entries", entries.Count].Value);
                // The goal text is added only when a goal is set. The goal's field is looked up by
                // its FieldId on the same category.
                if (category.Goal is { } goal)
                {
                    builder.OpenElement(111, "span");
                    builder.AddMarkupContent(112, " · ");
                    builder.AddContent(113, Display.Goal(L, goal, category.Field(goal.FieldId)));
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                // Ordering buttons appear only on the unfiltered active list, where a position in
                // Visible matches a position in the saved order.
                if (Reorderable)
                {
                    var moveUp = L["Categories_MoveUp", category.Name].Value;
                    var moveDown = L["Categories_MoveDown", category.Name].Value;

                    builder.OpenElement(114, "span");
                    builder.AddAttribute(115, "class", "category-row__order");

                    builder.OpenElement(116, "button");
                    builder.AddAttribute(117, "type", "button");
                    builder.AddAttribute(118, "class", "icon-btn");
                    builder.AddAttribute(119, "disabled", index == 0);
                    // Each loop pass has its own category variable, so every button's handler
                    // moves the row it was drawn for.
                    builder.AddAttribute(120, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MoveAsync(category, -1)));
                    builder.AddAttribute(121, "aria-label", moveUp);
                    builder.AddAttribute(122, "title", moveUp);
                    AddIcon(builder, 123, "arrow-up", 18);
                    builder.CloseElement();
                    builder.AddMarkupContent(126, "\n");

                    builder.OpenElement(127, "button");
                    builder.AddAttribute(128, "type", "button");
                    builder.AddAttribute(129, "class", "icon-btn");
                    // Visible is read again here. With it unchanged since the loop began, the last
                    // row's down button is disabled.
                    builder.AddAttribute(130, "disabled", index == Visible.Count - 1);
                    builder.AddAttribute(131, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MoveAsync(category, 1)));
                    builder.AddAttribute(132, "aria-label", moveDown);
                    builder.AddAttribute(133, "title", moveDown);
                    AddIcon(builder, 134, "arrow-down", 18);
                    builder.CloseElement();

                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Mobile counterpart of the desktop "new" button in the header, drawn after the list or
        // the no-match message.
        builder.OpenElement(137, "a");
        builder.AddAttribute(138, "class", "btn btn-secondary btn-wide only-mobile list-new");
        builder.AddAttribute(139, "href", "category/new");
        AddIcon(builder, 140, "plus", 18);
        builder.AddContent(143, L["Categories_New"].Value);
        builder.CloseElement();
    }
}
