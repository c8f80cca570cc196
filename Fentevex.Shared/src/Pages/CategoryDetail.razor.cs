/*
 * Renders the detail page for one category as a Blazor component with a hand-written render tree:
 * a hero with the current period and goal, KPI cards, a period chart with trend line and
 * drill-down, records, the entry list and archive and delete actions. Data comes from DataStore;
 * Load recomputes the summary, records and meter consumptions and then calls BuildChart, while
 * unit, paging and drill interactions call BuildChart alone because they change only the chart
 * window. OnParametersSet resets the navigation state only when the route Id changes. Store and
 * theme Changed events re-run Load on the renderer's dispatcher until Dispose unsubscribes. Chart
 * kind and archive changes are written through the store and are not applied to the local category
 * copy.
 */
namespace Fentevex.Shared.Pages;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Fentevex.Core.Analytics;
using Fentevex.Core.Export;
using Fentevex.Core.Metering;
using Fentevex.Shared.Components;
using Fentevex.Shared.Localization;
using Fentevex.Shared.Services;
using NodaTime;

/// <summary>One category: period navigation, KPIs, chart, records and recent entries.</summary>
[Route("/category/{Id:guid}")]
public class CategoryDetail : ComponentBase, IDisposable
{
    /// <summary>
    /// Stack of drill-down steps. The last step sets both the charted unit and the exact date
    /// range. An empty list means the overview, where viewUnit and pageOffset choose the window
    /// instead.
    /// </summary>
    private readonly List<DrillStep> drill = [];
    private CategoryDto? category;
    /// <summary>
    /// Series produced by the last BuildChart call. DrillDownAsync indexes into it with the index
    /// of the clicked chart point, so outside the yes/no pie case chartPoints must stay in the same
    /// order and count as this list.
    /// </summary>
    private List<PeriodValue> periods = [];
    private IReadOnlyList<ChartPoint> chartPoints = [];
    private IReadOnlyList<RecordItem> records = [];
    /// <summary>
    /// Maps an entry id to the amount of the meter interval that ends at that entry's timestamp.
    /// Load rebuilds it, and it stays empty unless the selected field is a meter reading.
    /// </summary>
    private Dictionary<Guid, decimal> consumptions = [];
    private CategorySummary? summary;
    private FieldDto? selectedField;
    /// <summary>
    /// Period unit of the overview chart. It is used only while drill is empty, because CurrentUnit
    /// prefers the innermost drill step.
    /// </summary>
    private PeriodUnit viewUnit;
    /// <summary>
    /// Number of whole chart windows back from the present. Page clamps it to zero or below, so 0
    /// is the window containing now and -1 is the window before it.
    /// </summary>
    private int pageOffset;
    /// <summary>
    /// Points of the fitted trend line, or null when BuildChart found too few complete values or
    /// the chart is a pie or doughnut.
    /// </summary>
    private IReadOnlyList<ChartPoint>? trendPoints;
    private decimal? average;
    private decimal? trendPerPeriod;
    /// <summary>
    /// Number of meter readings that went down, as counted by Series.Decreases. It drives the
    /// warning notice and is reset to 0 on every Load.
    /// </summary>
    private int decreases;
    private bool exportOpen;
    private bool confirmDelete;
    private bool busy;
    private bool showTrend = true;
    private string? message;
    /// <summary>
    /// True when a yes/no field is charted as a pie or doughnut. In that case the chart shows two
    /// answer slices instead of periods, so drill-down is blocked and point colours are kept.
    /// </summary>
    private bool yesNoPie;
    /// <summary>
    /// Day whose entries are listed alone. DrillDownAsync sets it when the clicked period has no
    /// finer unit; it is cleared by the Show all button and when the category Id changes.
    /// </summary>
    private LocalDate? entryFilter;
    /// <summary>
    /// How many entries of VisibleEntries are rendered. It starts at 30, grows by 50 per click on
    /// the more button and goes back to 30 when a drill filter is applied.
    /// </summary>
    private int entryLimit = 30;
    /// <summary>
    /// Id whose navigation state (drill, page, filter, field, unit) is current. OnParametersSet
    /// compares it with Id so that state survives re-renders and is reset only on a switch to
    /// another category.
    /// </summary>
    private Guid loadedId;

    /// <summary>The category to show.</summary>
    [Parameter]
    public Guid Id { get; set; }

    [Inject]
    private IStringLocalizer<AppStrings> L { get; set; } = default!;

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    [Inject]
    private ThemeState Theme { get; set; } = default!;

    [Inject]
    private IShareService Sharing { get; set; } = default!;

    [Inject]
    private IFileSaver Files { get; set; } = default!;

    /// <summary>
    /// Server API client. This page uses it only to fetch the Excel export.
    /// </summary>
    [Inject]
    private FentevexApiClient Api { get; set; } = default!;

    /// <summary>
    /// Supplies Now and Today for period calculations and relative labels, and SyncAsync, which
    /// runs before the Excel export.
    /// </summary>
    [Inject]
    private FentevexSession Session { get; set; } = default!;

    /// <summary>
    /// Source of the category and its entries. Its Changed event triggers a full reload, and it
    /// also receives saves and deletes from the page.
    /// </summary>
    [Inject]
    private DataStore Store { get; set; } = default!;

    /// <summary>
    /// CSS colour that the theme palette derives from the category colour. It is set as the --cat
    /// custom property on the hero and used as the base colour of chart points.
    /// </summary>
    private string Accent => Theme.Palette.Accent(this.category?.Color);

    /// <summary>
    /// Unit of the innermost drill step, otherwise the overview unit. For example, after drilling
    /// into a year, the step's Unit becomes the finer unit returned by PeriodMath.Finer, and the
    /// chart and goal check use that unit.
    /// </summary>
    private PeriodUnit CurrentUnit => this.drill.Count > 0 ? this.drill[^1].Unit : this.viewUnit;

    /// <summary>The value charted: the category field currently shown.</summary>
    private FieldDto? ChartField => this.selectedField;

    /// <summary>The goal target when it applies to the charted field and period.</summary>
    private double? ChartTarget
    {
        // Returns null unless a goal exists for the selected field and for the unit currently
        // charted. The target then goes through Scale, so it sits on the same axis as the points,
        // for example a duration target of 90 becomes 1.5.
        get
        {
            var goal = this.category?.Goal;
            return goal is null || goal.FieldId != this.selectedField?.Id || goal.Period != this.CurrentUnit
                ? null
                : this.Scale(goal.Target);
        }
    }

    /// <summary>
    /// Entries of the summary, limited to entryFilter's day when one is set and then put in reverse
    /// order. The list is rebuilt on every access, and BuildRenderTree reads it several times per
    /// render.
    /// </summary>
    private IReadOnlyList<EntryDto> VisibleEntries =>
        [.. (this.summary?.Entries ?? []).Where(e => this.entryFilter is null || e.Date == this.entryFilter).Reverse()];

    /// <summary>
    /// Both events route to OnChanged, which reloads and re-renders. Dispose removes these same
    /// handlers.
    /// </summary>
    protected override void OnInitialized()
    {
        this.Store.Changed += this.OnChanged;
        this.Theme.Changed += this.OnChanged;
    }

    /// <summary>
    /// Navigation state is reset only when Id differs from loadedId. The initial unit falls back
    /// from the goal's period to the category's period and then to Month. Load runs on every
    /// parameter set, so the data is also refreshed when the parent re-renders with the same Id.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (this.loadedId != this.Id)
        {
            this.loadedId = this.Id;
            this.drill.Clear();
            this.pageOffset = 0;
            this.entryFilter = null;
            this.category = this.Store.Category(this.Id);
            this.selectedField = this.category?.PrimaryField;
            this.viewUnit = this.category?.Goal?.Period ?? this.category?.Period ?? PeriodUnit.Month;
        }

        this.Load();
    }

    /// <summary>
    /// Sequence numbers are fixed literals per source position, as Blazor's diffing expects.
    /// Reusing a number inside a loop is fine, but a new element needs its own number in rising
    /// order, not a renumbering of the others.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The tab title is the category name, with the categories label as fallback when the
        // category is missing.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, this.category?.Name ?? this.L["Nav_Categories"].Value);
            title.AddMarkupContent(3, " · FenteVex");
        }));
        builder.CloseComponent();

        // When the store has no such category, the page shows a not-found card and returns before
        // anything below reads summary, which Load leaves unset in that case.
        if (this.category is null)
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "card empty-state");
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "empty-state__icon");
            builder.OpenComponent<Icon>(8);
            builder.AddComponentParameter(9, "Name", "search");
            builder.AddComponentParameter(10, "Size", 26);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(11, " ");
            builder.OpenElement(12, "p");
            builder.AddAttribute(13, "class", "empty-state__text");
            builder.AddContent(14, this.L["Category_NotFound"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(15, " ");
            builder.OpenElement(16, "a");
            builder.AddAttribute(17, "class", "btn btn-primary");
            builder.AddAttribute(18, "href", "categories");
            builder.AddContent(19, this.L["Nav_Categories"].Value);
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        // Load sets summary whenever category is non-null, and Load runs in OnParametersSet before
        // the first render, so the null-forgiving access holds here.
        var summary = this.summary!;

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "page-toolbar");
        builder.OpenElement(22, "a");
        builder.AddAttribute(23, "class", "btn btn-tertiary link-back");
        builder.AddAttribute(24, "href", "categories");
        builder.OpenComponent<Icon>(25);
        builder.AddComponentParameter(26, "Name", "arrow-left");
        builder.AddComponentParameter(27, "Size", 18);
        builder.CloseComponent();
        builder.AddContent(28, this.L["Nav_Categories"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(29, " ");
        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "page-toolbar__actions");
        builder.OpenElement(32, "button");
        builder.AddAttribute(33, "type", "button");
        builder.AddAttribute(34, "class", "icon-btn");
        // Sharing is async. Its result decides whether a notice message appears, see ShareAsync.
        builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, this.ShareAsync));
        builder.AddAttribute(36, "aria-label", this.L["Category_Share"].Value);
        builder.AddAttribute(37, "title", this.L["Category_Share"].Value);
        builder.OpenComponent<Icon>(38);
        builder.AddComponentParameter(39, "Name", "share");
        builder.AddComponentParameter(40, "Size", 20);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(41, " ");
        builder.OpenElement(42, "button");
        builder.AddAttribute(43, "type", "button");
        builder.AddAttribute(44, "class", "icon-btn");
        // Only toggles the export panel. aria-expanded mirrors the same flag for assistive
        // technology.
        builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => this.exportOpen = !this.exportOpen));
        builder.AddAttribute(46, "aria-expanded", this.exportOpen ? "true" : "false");
        builder.AddAttribute(47, "aria-label", this.L["Category_Export"].Value);
        builder.AddAttribute(48, "title", this.L["Category_Export"].Value);
        builder.OpenComponent<Icon>(49);
        builder.AddComponentParameter(50, "Name", "download");
        builder.AddComponentParameter(51, "Size", 20);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(52, " ");
        builder.OpenElement(53, "a");
        builder.AddAttribute(54, "class", "icon-btn");
        builder.AddAttribute(55, "href", $"category/{this.category.Id}/edit");
        builder.AddAttribute(56, "aria-label", this.L["Category_Edit"].Value);
        builder.AddAttribute(57, "title", this.L["Category_Edit"].Value);
        builder.OpenComponent<Icon>(58);
        builder.AddComponentParameter(59, "Name", "pencil");
        builder.AddComponentParameter(60, "Size", 20);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // CSV is built locally. The Excel button is disabled through busy while the server export
        // is running, so repeated clicks cannot start overlapping requests.
        if (this.exportOpen)
        {
            builder.OpenElement(61, "div");
            builder.AddAttribute(62, "class", "card export-panel");
            builder.AddAttribute(63, "role", "group");
            builder.AddAttribute(64, "aria-label", this.L["Category_Export"].Value);
            builder.OpenElement(65, "button");
            builder.AddAttribute(66, "type", "button");
            builder.AddAttribute(67, "class", "btn btn-secondary btn-small");
            builder.AddAttribute(68, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, this.ExportCsvAsync));
            builder.OpenComponent<Icon>(69);
            builder.AddComponentParameter(70, "Name", "file-spreadsheet");
            builder.AddComponentParameter(71, "Size", 18);
            builder.CloseComponent();
            builder.AddContent(72, this.L["Category_ExportCsv"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(73, " ");
            builder.OpenElement(74, "button");
            builder.AddAttribute(75, "type", "button");
            builder.AddAttribute(76, "class", "btn btn-secondary btn-small");
            builder.AddAttribute(77, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, this.ExportExcelAsync));
            builder.AddAttribute(78, "disabled", this.busy);
            builder.OpenComponent<Icon>(79);
            builder.AddComponentParameter(80, "Name", "file-spreadsheet");
            builder.AddComponentParameter(81, "Size", 18);
            builder.CloseComponent();
            builder.AddContent(82, this.L["Category_ExportExcel"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(83, " ");
            builder.OpenElement(84, "span");
            builder.AddAttribute(85, "class", "field-hint");
            builder.AddContent(86, this.L["Category_ExportHint"].Value);
            builder.CloseElement();
            builder.CloseElement();
        }

        // Holds either the share fallback text or the Excel offline error. It shows until the next
        // share result or the next Excel attempt replaces or clears it.
        if (this.message is not null)
        {
            builder.OpenElement(87, "p");
            builder.AddAttribute(88, "class", "notice notice--warning page-notice");
            builder.AddAttribute(89, "role", "status");
            builder.OpenComponent<Icon>(90);
            builder.AddComponentParameter(91, "Name", "info");
            builder.AddComponentParameter(92, "Size", 18);
            builder.CloseComponent();
            builder.AddContent(93, this.message);
            builder.CloseElement();
        }

        builder.OpenElement(94, "section");
        builder.AddAttribute(95, "class", "hero");
        // Exposes the accent colour as a CSS custom property for the hero's styles.
        builder.AddAttribute(96, "style", "--cat: " + this.Accent);
        builder.AddAttribute(97, "aria-labelledby", "category-title");
        builder.OpenElement(98, "div");
        builder.AddAttribute(99, "class", "hero__head");
        builder.OpenComponent<CategoryIcon>(100);
        builder.AddComponentParameter(101, "Icon", this.category.Icon);
        builder.AddComponentParameter(102, "Color", this.category.Color);
        builder.AddComponentParameter(103, "Size", "lg");
        builder.AddComponentParameter(104, "OnDark", true);
        builder.CloseComponent();
        builder.AddMarkupContent(105, " ");
        builder.OpenElement(106, "div");
        builder.AddAttribute(107, "class", "hero__body");
        builder.OpenElement(108, "h1");
        builder.AddAttribute(109, "id", "category-title");
        builder.AddAttribute(110, "class", "hero__name");
        builder.AddContent(111, this.category.Name);
        builder.CloseElement();
        if (!string.IsNullOrWhiteSpace(this.category.Description))
        {
            builder.OpenElement(112, "p");
            builder.AddAttribute(113, "class", "hero__description");
            builder.AddContent(114, this.category.Description);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(115, " <div class=\"hero__divider\"></div> ");
        builder.OpenElement(116, "div");
        builder.AddAttribute(117, "class", "hero__stats");
        builder.OpenElement(118, "div");
        builder.AddAttribute(119, "class", "hero__stat");
        builder.OpenElement(120, "span");
        builder.AddAttribute(121, "class", "hero__label");
        // Labels the current period, using today when the summary has no current period, followed
        // by how the field is aggregated.
        builder.AddContent(122, Display.PeriodLabel(this.L, summary.Current?.Start ?? this.Session.Today, summary.Unit));
        builder.AddMarkupContent(123, " · ");
        builder.AddContent(124, Display.AggregationLabel(this.L, summary.Field));
        builder.CloseElement();
        builder.AddMarkupContent(125, " ");
        builder.OpenElement(126, "span");
        builder.AddAttribute(127, "class", "hero__value");
        // Note-only categories show their figure as a plain number with zero decimals. Other
        // categories format it through the field, which also covers a missing value.
        builder.AddContent(128, this.category.IsNoteOnly
            ? Display.Number(summary.Current?.Value ?? 0, 0)
            : Display.Value(summary.Field, summary.Current?.Value));
        builder.CloseElement();
        // The previous-period hint appears only when the previous period has a value.
        if (summary.Previous?.Value is { } previous)
        {
            builder.OpenElement(129, "span");
            builder.AddAttribute(130, "class", "hero__hint");
            builder.AddContent(131, this.L["Category_Previous", Display.Value(summary.Field, previous)].Value);
            builder.CloseElement();
        }

        builder.CloseElement();

        // The ring gets the goal progress as a percentage capped at 100, with null progress shown
        // as 0. For example, progress 1.3 fills the ring fully at 100, while the centre text still
        // shows Display.Percent(1.3).
        if (summary.Goal is { } goal)
        {
            builder.OpenElement(132, "div");
            builder.AddAttribute(133, "class", "hero__goal");
            builder.OpenElement(134, "div");
            builder.AddAttribute(135, "class", "hero__ring");
            builder.OpenComponent<Syncfusion.Blazor.ProgressBar.SfProgressBar>(136);
            builder.AddComponentParameter(137, "Type", Syncfusion.Blazor.ProgressBar.ProgressType.Circular);
            builder.AddComponentParameter(138, "Width", "96px");
            builder.AddComponentParameter(139, "Height", "96px");
            builder.AddComponentParameter(140, "Minimum", 0d);
            builder.AddComponentParameter(141, "Maximum", 100d);
            builder.AddComponentParameter(142, "Value", Math.Min(100d, (goal.Progress ?? 0d) * 100d));
            builder.AddComponentParameter(143, "TrackThickness", 8d);
            builder.AddComponentParameter(144, "ProgressThickness", 8d);
            builder.AddComponentParameter(145, "CornerRadius", Syncfusion.Blazor.ProgressBar.CornerType.Round);
            builder.AddComponentParameter(146, "TrackColor", "rgba(252,254,253,0.2)");
            builder.AddComponentParameter(147, "ProgressColor", "#FCFEFD");
            builder.AddComponentParameter(148, "EnableProgressSegments", false);
            builder.AddAttribute(149, "ChildContent", (RenderFragment)(annotations =>
            {
                annotations.OpenComponent<Syncfusion.Blazor.ProgressBar.ProgressBarAnnotations>(150);
                annotations.AddAttribute(151, "ChildContent", (RenderFragment)(annotation =>
                {
                    annotation.OpenComponent<Syncfusion.Blazor.ProgressBar.ProgressBarAnnotation>(152);
                    annotation.AddAttribute(153, "ContentTemplate", (RenderFragment)(content =>
                    {
                        content.OpenElement(154, "span");
                        content.AddAttribute(155, "class", "hero__ring-text");
                        content.AddContent(156, Display.Percent(goal.Progress));
                        content.CloseElement();
                    }));
                    annotation.CloseComponent();
                }));
                annotations.CloseComponent();
            }));
            // Keying the progress bar on the theme flag makes Blazor create a new instance
            // whenever dark mode toggles, instead of updating the existing one.
            builder.SetKey(this.Theme.IsDark);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(157, " ");
            builder.OpenElement(158, "div");
            builder.AddAttribute(159, "class", "hero__goal-text");
            builder.OpenComponent<StatusChip>(160);
            builder.AddComponentParameter(161, "State", goal.State);
            builder.CloseComponent();
            builder.AddMarkupContent(162, " ");
            builder.OpenElement(163, "span");
            builder.AddContent(164, Display.Goal(this.L, goal.Goal, goal.Field));
            builder.CloseElement();
            // The forecast line appears only when the goal summary has a projected value. It is
            // labelled with the goal's own period.
            if (goal.Projected is { } projected)
            {
                builder.OpenElement(165, "span");
                builder.AddContent(166, this.L[
                    "Goal_ForecastFor",
                    Display.Value(goal.Field, projected),
                    Display.PeriodLabel(this.L, goal.PeriodStart, goal.Goal.Period)].Value);
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();

        // Shown only when the selected field is a meter reading whose readings decreased at least
        // once. The count comes from Load.
        if (this.decreases > 0)
        {
            builder.OpenElement(167, "p");
            builder.AddAttribute(168, "class", "notice notice--warning page-notice section");
            builder.OpenComponent<Icon>(169);
            builder.AddComponentParameter(170, "Name", "alert");
            builder.AddComponentParameter(171, "Size", 18);
            builder.CloseComponent();
            builder.AddContent(172, this.L["Category_MeterDecrease", this.decreases].Value);
            builder.CloseElement();
        }

        builder.OpenElement(173, "section");
        builder.AddAttribute(174, "class", "section kpis");
        builder.AddAttribute(175, "aria-label", this.L["Category_Figures"].Value);
        builder.OpenElement(176, "div");
        builder.AddAttribute(177, "class", "card kpi");
        builder.OpenElement(178, "span");
        builder.AddAttribute(179, "class", "kpi__label");
        // Average per period unit over the charted window, computed at the end of BuildChart.
        builder.AddContent(180, this.L["Kpi_Average", Display.Per(this.L, summary.Unit)].Value);
        builder.CloseElement();
        builder.AddMarkupContent(181, " ");
        builder.OpenElement(182, "span");
        builder.AddAttribute(183, "class", "kpi__value");
        // Note-only categories show the average with one decimal as a plain number. Other
        // categories format it through the summary field.
        builder.AddContent(184, this.category.IsNoteOnly
            ? Display.Number(this.average ?? 0, 1)
            : Display.Value(summary.Field, this.average));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(185, " ");
        builder.OpenElement(186, "div");
        builder.AddAttribute(187, "class", "card kpi");
        builder.OpenElement(188, "span");
        builder.AddAttribute(189, "class", "kpi__label");
        builder.AddContent(190, this.L["Kpi_Trend"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(191, " ");
        builder.OpenElement(192, "span");
        builder.AddAttribute(193, "class", "kpi__value kpi__value--trend");
        // Slope of the trend fit per period. Zero or a rising slope gets the up icon and a plus
        // sign. When no fit was drawn, a dash is shown.
        if (this.trendPerPeriod is { } slope)
        {
            builder.OpenComponent<Icon>(194);
            builder.AddComponentParameter(195, "Name", slope >= 0 ? "trending-up" : "trending-down");
            builder.AddComponentParameter(196, "Size", 20);
            builder.CloseComponent();
            builder.AddContent(197, (slope >= 0 ? "+" : string.Empty) + Display.Value(summary.Field, slope));
        }
        else
        {
            builder.AddContent(198, "–");
        }

        builder.CloseElement();
        builder.AddMarkupContent(199, " ");
        builder.OpenElement(200, "span");
        builder.AddAttribute(201, "class", "kpi__hint");
        builder.AddContent(202, Display.Per(this.L, summary.Unit));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(203, " ");
        builder.OpenElement(204, "div");
        builder.AddAttribute(205, "class", "card kpi");
        builder.OpenElement(206, "span");
        builder.AddAttribute(207, "class", "kpi__label");
        builder.AddContent(208, this.L["Kpi_Streak"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(209, " ");
        builder.OpenElement(210, "span");
        builder.AddAttribute(211, "class", "kpi__value");
        builder.OpenComponent<Icon>(212);
        builder.AddComponentParameter(213, "Name", "flame");
        builder.AddComponentParameter(214, "Size", 20);
        builder.CloseComponent();
        // Current streak length, labelled with the plural of the streak's own unit.
        builder.AddContent(215, summary.Streak.Current);
        builder.CloseElement();
        builder.AddMarkupContent(216, " ");
        builder.OpenElement(217, "span");
        builder.AddAttribute(218, "class", "kpi__hint");
        builder.AddContent(219, this.L[$"Unit_{summary.Streak.Unit}_Plural"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(220, " ");
        builder.OpenElement(221, "div");
        builder.AddAttribute(222, "class", "card kpi");
        builder.OpenElement(223, "span");
        builder.AddAttribute(224, "class", "kpi__label");
        builder.AddContent(225, this.L["Kpi_Entries"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(226, " ");
        builder.OpenElement(227, "span");
        builder.AddAttribute(228, "class", "kpi__value");
        // Counts all entries in the summary, not the filtered or truncated list shown below.
        builder.AddContent(229, Display.Number(summary.Entries.Count));
        builder.CloseElement();
        // The last entry is shown relative to today.
        if (summary.LastEntry is { } lastEntry)
        {
            builder.OpenElement(230, "span");
            builder.AddAttribute(231, "class", "kpi__hint");
            builder.AddContent(232, this.L["Dashboard_LastEntry", Display.Ago(this.L, lastEntry.Date, this.Session.Today)].Value);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(233, "section");
        builder.AddAttribute(234, "class", "section card section-card chart-card");
        builder.AddAttribute(235, "aria-labelledby", "chart-title");
        builder.OpenElement(236, "div");
        builder.AddAttribute(237, "class", "chart-card__head");
        builder.OpenElement(238, "h2");
        builder.AddAttribute(239, "id", "chart-title");
        builder.AddAttribute(240, "class", "section-label");
        builder.AddContent(241, this.L["Category_Development"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(242, " ");
        builder.OpenElement(243, "div");
        builder.AddAttribute(244, "class", "chart-kinds");
        builder.AddAttribute(245, "role", "radiogroup");
        builder.AddAttribute(246, "aria-label", this.L["Category_ChartType"].Value);
        // One radio button per ChartKind. The selection follows category.Chart, so after a click
        // it moves only once the saved category is loaded again.
        foreach (var kind in Enum.GetValues<ChartKind>())
        {
            var isSelected = this.category.Chart == kind;
            builder.OpenElement(247, "button");
            builder.AddAttribute(248, "type", "button");
            builder.AddAttribute(249, "role", "radio");
            builder.AddAttribute(250, "aria-checked", isSelected ? "true" : "false");
            builder.AddAttribute(251, "class", "chart-kinds__option " + (isSelected ? "is-selected" : null));
            builder.AddAttribute(252, "title", this.L[$"Chart_{kind}"].Value);
            builder.AddAttribute(253, "aria-label", this.L[$"Chart_{kind}"].Value);
            builder.AddAttribute(254, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => this.SetChartAsync(kind)));
            builder.OpenComponent<ChartKindIcon>(255);
            builder.AddComponentParameter(256, "Kind", kind);
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();

        // The field switcher is rendered only for categories with more than one field.
        if (this.category.Fields.Count > 1)
        {
            builder.OpenElement(257, "div");
            builder.AddAttribute(258, "class", "segmented chart-card__fields");
            builder.AddAttribute(259, "role", "radiogroup");
            builder.AddAttribute(260, "aria-label", this.L["Category_Field"].Value);
            foreach (var field in this.category.Fields)
            {
                var isSelected = field.Id == this.selectedField?.Id;
                builder.OpenElement(261, "label");
                builder.AddAttribute(262, "class", "segmented__option " + (isSelected ? "is-selected" : null));
                builder.OpenElement(263, "input");
                builder.AddAttribute(264, "type", "radio");
                builder.AddAttribute(265, "name", "field");
                builder.AddAttribute(266, "checked", isSelected);
                // Switching the field goes through SelectField, which reloads everything because
                // meter consumptions and decreases depend on the selected field.
                builder.AddAttribute(267, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => this.SelectField(field)));
                builder.CloseElement();
                builder.AddContent(268, field.Name);
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        // Unit tabs and paging apply only to the overview. While drilled in, the breadcrumb
        // replaces them and the range comes from the drill step.
        if (this.drill.Count == 0)
        {
            builder.OpenElement(269, "div");
            builder.AddAttribute(270, "class", "chart-card__controls");
            builder.OpenElement(271, "div");
            builder.AddAttribute(272, "class", "tabs");
            builder.AddAttribute(273, "role", "tablist");
            builder.AddAttribute(274, "aria-label", this.L["Category_Period"].Value);
            foreach (var unit in Enum.GetValues<PeriodUnit>())
            {
                var isActive = this.viewUnit == unit;
                builder.OpenElement(275, "button");
                builder.AddAttribute(276, "type", "button");
                builder.AddAttribute(277, "role", "tab");
                builder.AddAttribute(278, "aria-selected", isActive ? "true" : "false");
                builder.AddAttribute(279, "class", "tab " + (isActive ? "active" : null));
                // SetUnit also resets paging to the present window.
                builder.AddAttribute(280, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => this.SetUnit(unit)));
                builder.AddContent(281, this.L[$"Unit_{unit}_Tab"].Value);
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.AddMarkupContent(282, " ");
            builder.OpenElement(283, "div");
            builder.AddAttribute(284, "class", "chart-card__nav");
            builder.OpenElement(285, "button");
            builder.AddAttribute(286, "type", "button");
            builder.AddAttribute(287, "class", "icon-btn");
            builder.AddAttribute(288, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => this.Page(-1)));
            builder.AddAttribute(289, "aria-label", this.L["Chart_Earlier"].Value);
            builder.AddAttribute(290, "title", this.L["Chart_Earlier"].Value);
            builder.OpenComponent<Icon>(291);
            builder.AddComponentParameter(292, "Name", "chevron-left");
            builder.AddComponentParameter(293, "Size", 20);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(294, " ");
            builder.OpenElement(295, "button");
            builder.AddAttribute(296, "type", "button");
            builder.AddAttribute(297, "class", "icon-btn");
            builder.AddAttribute(298, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => this.Page(1)));
            // There is nothing later than the current window, so the button is disabled at offset
            // 0. Page also clamps the offset.
            builder.AddAttribute(299, "disabled", this.pageOffset >= 0);
            builder.AddAttribute(300, "aria-label", this.L["Chart_Later"].Value);
            builder.AddAttribute(301, "title", this.L["Chart_Later"].Value);
            builder.OpenComponent<Icon>(302);
            builder.AddComponentParameter(303, "Name", "chevron-right");
            builder.AddComponentParameter(304, "Size", 20);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            // The Overview button clears every step with DrillUp(0). Each earlier crumb keeps the
            // steps up to itself. For example, with steps [year, month], the year crumb calls
            // DrillUp(1) and leaves only the year step, while the month crumb is plain text
            // because it is the current level.
            builder.OpenElement(305, "nav");
            builder.AddAttribute(306, "class", "breadcrumb");
            builder.AddAttribute(307, "aria-label", this.L["Chart_Drilldown"].Value);
            builder.OpenElement(308, "button");
            builder.AddAttribute(309, "type", "button");
            builder.AddAttribute(310, "class", "btn btn-tertiary btn-small");
            builder.AddAttribute(311, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => this.DrillUp(0)));
            builder.OpenComponent<Icon>(312);
            builder.AddComponentParameter(313, "Name", "zoom-out");
            builder.AddComponentParameter(314, "Size", 16);
            builder.CloseComponent();
            builder.AddContent(315, this.L["Chart_Overview"].Value);
            builder.CloseElement();
            for (var i = 0; i < this.drill.Count; i++)
            {
                // A fresh local for each iteration. A C# for-loop variable is shared across
                // iterations, so a lambda capturing i would see its final value when clicked.
                var level = i + 1;
                var step = this.drill[i];
                builder.OpenComponent<Icon>(316);
                builder.AddComponentParameter(317, "Name", "chevron-right");
                builder.AddComponentParameter(318, "Size", 14);
                builder.CloseComponent();
                if (level < this.drill.Count)
                {
                    builder.OpenElement(319, "button");
                    builder.AddAttribute(320, "type", "button");
                    builder.AddAttribute(321, "class", "btn btn-tertiary btn-small");
                    builder.AddAttribute(322, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => this.DrillUp(level)));
                    // Each crumb is labelled with the start of the clicked period in the parent's
                    // unit, which is the coarser unit the user drilled from.
                    builder.AddContent(323, Display.PeriodLabel(this.L, step.From, step.ParentUnit));
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(324, "span");
                    builder.AddAttribute(325, "class", "breadcrumb__current");
                    builder.AddContent(326, Display.PeriodLabel(this.L, step.From, step.ParentUnit));
                    builder.CloseElement();
                }
            }

            builder.CloseElement();
        }

        // The chart reports the index of a clicked point to DrillDownAsync. The trend is always
        // computed, and the switch only decides whether it is passed in.
        builder.OpenComponent<MetricChart>(327);
        builder.AddComponentParameter(328, "Points", this.chartPoints);
        builder.AddComponentParameter(329, "Trend", this.showTrend ? this.trendPoints : null);
        builder.AddComponentParameter(330, "Kind", this.category.Chart);
        builder.AddComponentParameter(331, "Field", this.ChartField);
        builder.AddComponentParameter(332, "Color", this.category.Color);
        builder.AddComponentParameter(333, "Target", this.ChartTarget);
        builder.AddComponentParameter(334, "SeriesName", this.category.Name);
        builder.AddComponentParameter(335, "OnSelect", EventCallback.Factory.Create<int>(this, this.DrillDownAsync));
        // Tells the chart to keep the per-point colours, so the yes and no slices keep the accent
        // and muted colours.
        builder.AddComponentParameter(336, "KeepPointColors", this.yesNoPie);
        builder.CloseComponent();
        builder.AddMarkupContent(337, " ");
        builder.OpenElement(338, "div");
        builder.AddAttribute(339, "class", "chart-card__foot");
        builder.OpenElement(340, "label");
        builder.AddAttribute(341, "class", "switch");
        builder.OpenElement(342, "input");
        builder.AddAttribute(343, "type", "checkbox");
        builder.AddAttribute(344, "role", "switch");
        // Hand-written equivalent of two-way binding on checked. The value is formatted, the
        // change is parsed back to bool, and the element updates the checked attribute itself.
        builder.AddAttribute(345, "checked", BindConverter.FormatValue(this.showTrend));
        builder.AddAttribute(346, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => this.showTrend = value, this.showTrend));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(347, " <span class=\"switch__track\" aria-hidden=\"true\"></span> ");
        builder.OpenElement(348, "span");
        builder.AddAttribute(349, "class", "switch__text");
        builder.AddContent(350, this.L["Chart_ShowTrend"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(351, " ");
        builder.OpenElement(352, "span");
        builder.AddAttribute(353, "class", "field-hint");
        // At the finest unit, where PeriodMath.Finer returns null, clicking a point filters the
        // entries instead of drilling, so the hint text changes with it.
        builder.AddContent(354, this.L[PeriodMath.Finer(this.CurrentUnit) is null ? "Chart_DrillThroughHint" : "Chart_DrillHint"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The records section is omitted when Records.For returned none.
        if (this.records.Count > 0)
        {
            builder.OpenElement(355, "section");
            builder.AddAttribute(356, "class", "section");
            builder.AddAttribute(357, "aria-labelledby", "records-title");
            builder.OpenElement(358, "h2");
            builder.AddAttribute(359, "id", "records-title");
            builder.AddAttribute(360, "class", "section-label");
            builder.AddContent(361, this.L["Category_Records"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(362, " ");
            builder.OpenElement(363, "div");
            builder.AddAttribute(364, "class", "records");
            foreach (var record in this.records)
            {
                builder.OpenElement(365, "div");
                builder.AddAttribute(366, "class", "card record");
                builder.OpenElement(367, "span");
                builder.AddAttribute(368, "class", "record__icon");
                builder.AddAttribute(369, "aria-hidden", "true");
                builder.OpenComponent<Icon>(370);
                builder.AddComponentParameter(371, "Name", RecordIcon(record.Kind));
                builder.AddComponentParameter(372, "Size", 20);
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(373, " ");
                builder.OpenElement(374, "span");
                builder.AddAttribute(375, "class", "record__title");
                builder.AddContent(376, this.L["Record_" + record.Kind].Value);
                builder.CloseElement();
                builder.AddMarkupContent(377, " ");
                builder.OpenElement(378, "span");
                builder.AddAttribute(379, "class", "record__value");
                builder.AddContent(380, this.RecordValue(record));
                builder.CloseElement();
                builder.AddMarkupContent(381, " ");
                builder.OpenElement(382, "span");
                builder.AddAttribute(383, "class", "record__when");
                builder.AddContent(384, this.RecordWhen(record));
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(385, "section");
        builder.AddAttribute(386, "class", "section");
        builder.AddAttribute(387, "aria-labelledby", "entries-title");
        builder.AddAttribute(388, "id", "entries");
        builder.OpenElement(389, "div");
        builder.AddAttribute(390, "class", "section-head");
        builder.OpenElement(391, "h2");
        builder.AddAttribute(392, "id", "entries-title");
        builder.AddAttribute(393, "class", "section-label");
        builder.AddContent(394, this.L["Category_Entries"].Value);
        // The heading gets the filtered day appended while a drill filter is active.
        builder.AddContent(395, this.entryFilter is { } filter ? " · " + Display.Date(filter) : null);
        builder.CloseElement();
        if (this.entryFilter is not null)
        {
            builder.OpenElement(396, "button");
            builder.AddAttribute(397, "type", "button");
            builder.AddAttribute(398, "class", "btn btn-tertiary btn-small");
            // Clears only the day filter. Drill and paging stay unchanged.
            builder.AddAttribute(399, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => this.entryFilter = null));
            builder.OpenComponent<Icon>(400);
            builder.AddComponentParameter(401, "Name", "x");
            builder.AddComponentParameter(402, "Size", 16);
            builder.CloseComponent();
            builder.AddContent(403, this.L["Category_ShowAll"].Value);
            builder.CloseElement();
        }

        builder.CloseElement();

        // This empty state covers both a category without entries and a filter day without
        // entries.
        if (this.VisibleEntries.Count == 0)
        {
            builder.OpenElement(404, "div");
            builder.AddAttribute(405, "class", "card empty-state");
            builder.OpenElement(406, "p");
            builder.AddAttribute(407, "class", "empty-state__text");
            builder.AddContent(408, this.L["Category_NoEntries"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(409, " ");
            builder.OpenElement(410, "a");
            builder.AddAttribute(411, "class", "btn btn-primary");
            builder.AddAttribute(412, "href", $"entry/new?category={this.category.Id}");
            builder.OpenComponent<Icon>(413);
            builder.AddComponentParameter(414, "Name", "plus");
            builder.AddComponentParameter(415, "Size", 18);
            builder.CloseComponent();
            builder.AddContent(416, this.L["Nav_NewEntry"].Value);
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(417, "ul");
            builder.AddAttribute(418, "class", "card entry-list");
            // Only the first entryLimit rows are rendered. The more button below raises the limit.
            foreach (var entry in this.VisibleEntries.Take(this.entryLimit))
            {
                builder.OpenElement(419, "li");
                builder.AddAttribute(420, "class", "entry-row");
                // Keying rows by entry id lets Blazor match rows when entries are inserted or
                // removed, instead of reusing row elements by position.
                builder.SetKey(entry.Id);
                builder.OpenElement(421, "a");
                builder.AddAttribute(422, "class", "entry-row__link");
                builder.AddAttribute(423, "href", $"entry/{entry.Id}");
                builder.OpenElement(424, "span");
                builder.AddAttribute(425, "class", "entry-row__when");
                builder.AddContent(426, Display.Moment(this.L, entry.Timestamp, this.Session.Today));
                builder.CloseElement();
                builder.AddMarkupContent(427, " ");
                builder.OpenElement(428, "span");
                builder.AddAttribute(429, "class", "entry-row__values");
                // Fields without a value in this entry are skipped. Field names are shown only
                // when there is more than one field.
                foreach (var field in this.category.Fields)
                {
                    if (entry.ValueOf(field.Id) is not { } value)
                    {
                        continue;
                    }

                    builder.OpenElement(430, "span");
                    builder.AddAttribute(431, "class", "entry-value");
                    if (this.category.Fields.Count > 1)
                    {
                        builder.OpenElement(432, "span");
                        builder.AddAttribute(433, "class", "entry-value__name");
                        builder.AddContent(434, field.Name);
                        builder.CloseElement();
                    }

                    // A yes/no value of 1 reads as yes, and any other stored value reads as no.
                    builder.AddContent(435, field.Type == FieldType.YesNo
                        ? (value == 1 ? this.L["Common_Yes"] : this.L["Common_No"]).Value
                        : Display.Value(field, value));
                    builder.CloseElement();
                }

                // The meter consumption for this entry is appended with a plus sign and formatted
                // with the summary's field.
                if (this.ConsumptionOf(entry) is { } consumption)
                {
                    builder.OpenElement(436, "span");
                    builder.AddAttribute(437, "class", "entry-value entry-value--muted");
                    builder.AddContent(438, "+");
                    builder.AddContent(439, Display.Value(summary.Field, consumption));
                    builder.CloseElement();
                }

                builder.CloseElement();
                if (!string.IsNullOrWhiteSpace(entry.Comment))
                {
                    builder.OpenElement(440, "span");
                    builder.AddAttribute(441, "class", "entry-row__comment");
                    builder.AddContent(442, entry.Comment);
                    builder.CloseElement();
                }

                builder.CloseElement();
                // Marks entries the store still reports as pending.
                if (this.Store.IsPending(entry.Id))
                {
                    builder.OpenElement(443, "span");
                    builder.AddAttribute(444, "class", "entry-row__pending");
                    builder.AddAttribute(445, "title", this.L["Sync_EntryPending"].Value);
                    builder.OpenComponent<Icon>(446);
                    builder.AddComponentParameter(447, "Name", "refresh");
                    builder.AddComponentParameter(448, "Size", 14);
                    builder.CloseComponent();
                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            builder.CloseElement();
            // Shows how many filtered entries are hidden. For example, with 95 visible entries and
            // a limit of 30, the button offers 65 more, and after one click the limit is 80.
            if (this.VisibleEntries.Count > this.entryLimit)
            {
                builder.OpenElement(449, "button");
                builder.AddAttribute(450, "type", "button");
                builder.AddAttribute(451, "class", "btn btn-tertiary list-more");
                builder.AddAttribute(452, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => this.entryLimit += 50));
                builder.AddContent(453, this.L["Category_MoreEntries", this.VisibleEntries.Count - this.entryLimit].Value);
                builder.CloseElement();
            }
        }

        builder.CloseElement();

        builder.OpenElement(454, "section");
        builder.AddAttribute(455, "class", "section card section-card danger-zone");
        builder.AddAttribute(456, "aria-labelledby", "manage-title");
        builder.OpenElement(457, "h2");
        builder.AddAttribute(458, "id", "manage-title");
        builder.AddAttribute(459, "class", "section-label");
        builder.AddContent(460, this.L["Category_Manage"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(461, " ");
        builder.OpenElement(462, "div");
        builder.AddAttribute(463, "class", "button-row");
        builder.OpenElement(464, "a");
        builder.AddAttribute(465, "class", "btn btn-secondary");
        builder.AddAttribute(466, "href", $"entry/new?category={this.category.Id}");
        builder.OpenComponent<Icon>(467);
        builder.AddComponentParameter(468, "Name", "plus");
        builder.AddComponentParameter(469, "Size", 18);
        builder.CloseComponent();
        builder.AddContent(470, this.L["Nav_NewEntry"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(471, " ");
        builder.OpenElement(472, "button");
        builder.AddAttribute(473, "type", "button");
        builder.AddAttribute(474, "class", "btn btn-secondary");
        builder.AddAttribute(475, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, this.ToggleArchiveAsync));
        builder.OpenComponent<Icon>(476);
        builder.AddComponentParameter(477, "Name", "archive");
        builder.AddComponentParameter(478, "Size", 18);
        builder.CloseComponent();
        builder.AddContent(479, this.L[this.category.IsArchived ? "Category_Unarchive" : "Category_Archive"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(480, " ");
        builder.OpenElement(481, "button");
        builder.AddAttribute(482, "type", "button");
        builder.AddAttribute(483, "class", "btn btn-tertiary btn--danger");
        // Only opens the dialog. DeleteAsync runs when the dialog confirms.
        builder.AddAttribute(484, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => this.confirmDelete = true));
        builder.OpenComponent<Icon>(485);
        builder.AddComponentParameter(486, "Name", "trash");
        builder.AddComponentParameter(487, "Size", 18);
        builder.CloseComponent();
        builder.AddContent(488, this.L["Category_Delete"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<ConfirmDialog>(489);
        builder.AddComponentParameter(490, "IsOpen", this.confirmDelete);
        builder.AddComponentParameter(491, "Title", this.L["Category_DeleteTitle"].Value);
        // The dialog text names the category and the total number of entries in the summary.
        builder.AddComponentParameter(492, "Text", this.L["Category_DeleteText", this.category.Name, summary.Entries.Count].Value);
        builder.AddComponentParameter(493, "ConfirmLabel", this.L["Category_Delete"].Value);
        builder.AddComponentParameter(494, "CancelLabel", this.L["Common_Cancel"].Value);
        builder.AddComponentParameter(495, "OnConfirm", EventCallback.Factory.Create(this, this.DeleteAsync));
        builder.AddComponentParameter(496, "OnCancel", EventCallback.Factory.Create(this, () => this.confirmDelete = false));
        builder.CloseComponent();

        // Floating new-entry button, marked by its class for mobile layouts.
        builder.OpenElement(497, "a");
        builder.AddAttribute(498, "class", "fab only-mobile");
        builder.AddAttribute(499, "href", $"entry/new?category={this.category.Id}");
        builder.AddAttribute(500, "aria-label", this.L["Nav_NewEntry"].Value);
        builder.AddAttribute(501, "title", this.L["Nav_NewEntry"].Value);
        builder.OpenComponent<Icon>(502);
        builder.AddComponentParameter(503, "Name", "plus");
        builder.AddComponentParameter(504, "Size", 24);
        builder.AddComponentParameter(505, "StrokeWidth", "2");
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Rereads the category on each call, so edits and deletions from elsewhere show up. If it is
    /// gone, the method returns early and the page renders the not-found state while the older
    /// computed fields stay as they were. The selected field is kept when it still exists in the
    /// category; otherwise the primary field takes its place.
    /// </summary>
    private void Load()
    {
        this.category = this.Store.Category(this.Id);
        if (this.category is null)
        {
            return;
        }

        if (this.selectedField is not null)
        {
            var field = this.category.Field(this.selectedField.Id);
            this.selectedField = field ?? this.category.PrimaryField;
        }
        else
        {
            this.selectedField = this.category.PrimaryField;
        }

        var now = this.Session.Now;
        var entries = this.Store.EntriesOf(this.category.Id);
        this.summary = CategorySummary.Create(this.category, entries, now, 8);
        this.records = Records.For(this.category, entries, now);
        // Consumptions and decreases are cleared before the meter branch, so a non-meter field, or
        // a category that stopped being one, shows none of them.
        this.consumptions = [];
        this.decreases = 0;

        // Each meter interval's amount is stored under every entry whose timestamp equals the
        // interval's end. For example, readings at 08:00 and 20:00 give one interval ending at
        // 20:00, and the entry taken at 20:00 shows that amount. Entries with no meter value are
        // excluded before matching.
        if (this.selectedField is { Type: FieldType.MeterReading } meter)
        {
            var readings = Series.Readings(meter, entries);
            this.decreases = Series.Decreases(readings).Count;
            var entryTimes = entries.Where(e => e.ValueOf(meter.Id) is not null).ToDictionary(e => e.Id, e => e.Timestamp);
            foreach (var interval in Series.Intervals(readings))
            {
                foreach (var timed in entryTimes.Where(p => p.Value == interval.To))
                {
                    this.consumptions[timed.Key] = interval.Amount;
                }
            }
        }

        // The chart is rebuilt last because it depends on the field just resolved above.
        this.BuildChart(now);
    }

    /// <summary>
    /// While drilled in, the range is the drilled period's own bounds. Otherwise to is the start of
    /// the period after the one containing now, moved back one whole window per step of pageOffset,
    /// and from lies one window before to. For example, if DefaultCount gave 6 for months and now
    /// is in May, offset 0 gives to = 1 June and from = 1 December, and offset -1 moves both back
    /// six months.
    /// </summary>
    private void BuildChart(LocalDateTime now)
    {
        if (this.category is null)
        {
            return;
        }

        var entries = this.Store.EntriesOf(this.category.Id);
        var unit = this.CurrentUnit;
        LocalDate from;
        LocalDate to;
        if (this.drill.Count > 0)
        {
            from = this.drill[^1].From;
            to = this.drill[^1].To;
        }
        else
        {
            to = PeriodMath.Next(PeriodMath.Start(now.Date, unit), unit);
            // pageOffset is never positive, so the bound is the non-negative number of periods to
            // step back.
            for (var i = 0; i < -this.pageOffset * PeriodMath.DefaultCount(unit); i++)
            {
                to = PeriodMath.Previous(to, unit);
            }

            from = to;
            for (var i = 0; i < PeriodMath.DefaultCount(unit); i++)
            {
                from = PeriodMath.Previous(from, unit);
            }
        }

        this.periods = [.. Series.Build(this.ChartField, entries, unit, from, to, now)];

        // Short labels include the year only when the window spans more than one calendar year.
        var withYear = this.periods.Select(p => p.Start.Year).Distinct().Count() > 1;
        var accent = Theme.Palette.Accent(this.category.Color);
        // Colour for running periods: the accent mixed 55% toward the page background of the
        // current theme.
        var open = Blend(accent, this.Theme.IsDark ? "#0E262C" : "#FCFEFD", 0.55);
        // Complete periods and periods with zero coverage get the accent colour. Partly covered
        // running periods get the blended colour, and their tooltip gains the running label.
        this.chartPoints = [.. this.periods.Select(p => new ChartPoint(
            Display.PeriodShort(this.L, p.Start, unit, withYear),
            this.Scale(p.Value),
            Display.Value(this.selectedField, p.Value) + (p.IsComplete ? string.Empty : $" · {L["Chart_Running"]}"),
            $"{Display.PeriodShort(this.L, p.Start, unit, withYear)}: {Display.Value(this.selectedField, p.Value)}",
            p.IsComplete || p.Coverage == 0 ? accent : open))];

        // For a yes/no field shown as a pie or doughnut, the period series is replaced by two
        // slices counted over all of the category's entries, not just the window. For example, 7
        // answered entries with 5 yes give slices of 5 and 2, each with its share as a percentage.
        // With no answers, the chart gets no points.
        this.yesNoPie = this.selectedField is { Type: FieldType.YesNo }
            && this.category.Chart is ChartKind.Pie or ChartKind.Doughnut;
        if (this.yesNoPie)
        {
            var field = this.selectedField!;
            var answered = entries.Where(e => e.ValueOf(field.Id) is not null).ToList();
            var yes = answered.Count(e => e.ValueOf(field.Id) == 1);
            var no = answered.Count - yes;
            this.chartPoints = answered.Count == 0
                ? []
                :
                [
                    new ChartPoint(
                        this.L["Common_Yes"],
                        yes,
                        $"{yes} ({Display.Percent((double)yes / answered.Count)})",
                        $"{this.L["Common_Yes"]}: {yes}",
                        accent),
                    new ChartPoint(
                        this.L["Common_No"],
                        no,
                        $"{no} ({Display.Percent((double)no / answered.Count)})",
                        $"{this.L["Common_No"]}: {no}",
                        this.Theme.Palette.Muted),
                ];
        }

        // Only complete periods with a value feed the trend fit, so a running period cannot pull
        // the line.
        var values = this.periods
            .Select((p, i) => (Period: p, Position: i))
            .Where(x => x.Period.Value is not null && x.Period.IsComplete)
            .ToList();
        // The fit uses each period's position in the window as x, so gaps keep their spacing. A
        // line is drawn only when a fit exists, at least three complete values fed it, and the
        // chart is not a pie or doughnut.
        var fit = LinearTrend.Fit([.. values.Select(x => ((double)x.Position, (double)x.Period.Value!.Value))]);
        if (fit is not null && values.Count >= 3 && this.category.Chart is not (ChartKind.Pie or ChartKind.Doughnut))
        {
            var trend = new List<ChartPoint>();
            // Trend points before the first period with any value are left blank, so the line
            // starts where data starts. The three-value condition above guarantees that such a
            // period exists.
            var firstKnown = this.periods.FindIndex(p => p.Value is not null);
            var start = this.periods[0].Start;
            // The line is extended two periods into the future only on the live overview, meaning
            // no drill and offset 0. The extra labels come from stepping start forward past the
            // last period.
            var steps = this.drill.Count == 0 && this.pageOffset == 0 ? 2 : 0;
            for (var i = 0; i < this.periods.Count + steps; i++)
            {
                var label = Display.PeriodShort(this.L, start, unit, withYear);
                // The fit is evaluated at the period's index and converted back to decimal, so it
                // is formatted like a field value. Scale then puts it on the chart axis.
                var predicted = (decimal)fit.At(i);
                trend.Add(i < firstKnown
                    ? new ChartPoint(label, null, string.Empty, label)
                    : new ChartPoint(
                        label,
                        this.Scale(predicted),
                        $"{this.L["Chart_Trend"]}: {Display.Value(this.selectedField, predicted)}",
                        label));
                start = PeriodMath.Next(start, unit);
            }

            this.trendPoints = trend;
            // The slope stays in the field's raw units per period, unscaled, because the KPI
            // formats it through the field.
            this.trendPerPeriod = (decimal)fit.Slope;
        }
        else
        {
            this.trendPoints = null;
            this.trendPerPeriod = null;
        }

        // The average includes every period with a value, running ones too, in raw field units.
        var knownValues = this.periods.Where(p => p.Value is not null).Select(p => p.Value!.Value).ToList();
        this.average = knownValues.Count > 0 ? knownValues.Average() : null;
    }

    /// <summary>
    /// Duration values are divided by 60 and rounded to two decimals, for example 135 becomes 2.25.
    /// All other values are only converted to double. Points, trend and target all go through this
    /// method so they share one axis.
    /// </summary>
    private double? Scale(decimal? value) => value is null
        ? null
        : (double)(this.selectedField?.Type == FieldType.Duration ? decimal.Round(value.Value / 60m, 2) : value.Value);

    /// <summary>
    /// Returns null for entries without a matching meter interval, which keeps the plus line out of
    /// their row.
    /// </summary>
    private decimal? ConsumptionOf(EntryDto entry)
        => this.consumptions.TryGetValue(entry.Id, out var amount) ? amount : null;

    /// <summary>
    /// A full Load is needed because consumptions, decreases and the chart all depend on the
    /// selected field.
    /// </summary>
    private void SelectField(FieldDto field)
    {
        this.selectedField = field;
        this.Load();
    }

    /// <summary>
    /// Only the chart changes. The tabs exist only while drill is empty, so the new unit takes
    /// effect directly.
    /// </summary>
    private void SetUnit(PeriodUnit unit)
    {
        this.viewUnit = unit;
        this.pageOffset = 0;
        this.BuildChart(this.Session.Now);
    }

    /// <summary>
    /// The offset is clamped at 0. For example, 0 plus 1 stays 0, and -2 plus 1 becomes -1.
    /// </summary>
    private void Page(int direction)
    {
        this.pageOffset = Math.Min(0, this.pageOffset + direction);
        this.BuildChart(this.Session.Now);
    }

    /// <summary>
    /// Ignores indices outside periods and clicks on a yes/no pie, whose slices are not periods.
    /// Where a finer unit exists, the clicked period is pushed as a drill step and the chart is
    /// rebuilt. At the finest unit, the entry list is filtered to the period's start day instead,
    /// and the list limit is reset.
    /// </summary>
    private Task DrillDownAsync(int index)
    {
        if (index < 0 || index >= this.periods.Count || this.yesNoPie)
        {
            return Task.CompletedTask;
        }

        var period = this.periods[index];
        if (PeriodMath.Finer(this.CurrentUnit) is { } finer)
        {
            this.drill.Add(new DrillStep(this.CurrentUnit, finer, period.Start, period.End));
            this.BuildChart(this.Session.Now);
        }
        else
        {
            this.entryFilter = period.Start;
            this.entryLimit = 30;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Keeps the first level steps and removes the rest. Level 0 returns to the overview window
    /// with the previous pageOffset.
    /// </summary>
    private void DrillUp(int level)
    {
        this.drill.RemoveRange(level, this.drill.Count - level);
        this.BuildChart(this.Session.Now);
    }

    /// <summary>
    /// Saves a copy with the new kind only when it differs. The local category is not changed here,
    /// and the new kind appears once Load reads the category again.
    /// </summary>
    private async Task SetChartAsync(ChartKind kind)
    {
        if (this.category is not null && this.category.Chart != kind)
        {
            await this.Store.SaveCategoryAsync(this.category with { Chart = kind });
        }
    }

    /// <summary>
    /// Saves a copy with the archive flag flipped. As with the chart kind, the label follows after
    /// the next Load.
    /// </summary>
    private async Task ToggleArchiveAsync()
    {
        if (this.category is not null)
        {
            await this.Store.SaveCategoryAsync(this.category with { IsArchived = !this.category.IsArchived });
        }
    }

    /// <summary>
    /// Closes the dialog and navigates to the category list, whether or not a category was loaded
    /// to delete.
    /// </summary>
    private async Task DeleteAsync()
    {
        if (this.category is not null)
        {
            await this.Store.DeleteCategoryAsync(this.category.Id);
        }

        this.confirmDelete = false;
        this.Navigation.NavigateTo("categories");
    }

    /// <summary>
    /// Builds a plain-text summary: the name line, the current period value, the goal state and up
    /// to three records, one per line. If the share service returns false, the Category_Copied text
    /// is shown as a notice; a successful share clears the notice.
    /// </summary>
    private async Task ShareAsync()
    {
        if (this.category is null || this.summary is null)
        {
            return;
        }

        var lines = new List<string> { $"{this.category.Name} · FenteVex" };
        if (this.summary.Current is { } current)
        {
            lines.Add($"{Display.PeriodLabel(this.L, current.Start, this.summary.Unit)}: {Display.Value(this.summary.Field, current.Value)}");
        }

        if (this.summary.Goal is { } goal)
        {
            lines.Add($"{this.L["Goal_Target"]} {Display.Goal(this.L, goal.Goal, goal.Field)} – {Display.StateText(this.L, goal.State)}");
        }

        foreach (var item in this.records.Take(3))
        {
            lines.Add($"{this.L["Record_" + item.Kind]}: {this.RecordValue(item)} ({this.RecordWhen(item)})");
        }

        var shared = await this.Sharing.ShareAsync(this.category.Name, string.Join("\n", lines));
        this.message = shared ? null : this.L["Category_Copied"].Value;
    }

    /// <summary>
    /// The CSV is built locally from the store's entries, using the current culture and localised
    /// column headers and yes/no words. The export panel closes after saving.
    /// </summary>
    private async Task ExportCsvAsync()
    {
        if (this.category is null)
        {
            return;
        }

        var texts = new ExportTexts(
            this.L["Export_Date"],
            this.L["Export_Time"],
            this.L["Export_Comment"],
            this.L["Common_Yes"],
            this.L["Common_No"]);
        var content = CsvExporter.Category(this.category, this.Store.EntriesOf(this.category.Id), System.Globalization.CultureInfo.CurrentCulture, texts);
        await this.Files.SaveAsync(CsvExporter.FileName(this.category, "csv"), "text/csv", content);
        this.exportOpen = false;
    }

    /// <summary>
    /// The session is synced first, then the workbook is fetched from the server and saved.
    /// Network, API and cancellation failures show the offline notice and leave the panel open. Any
    /// other exception propagates, and busy is reset in every case by finally.
    /// </summary>
    private async Task ExportExcelAsync()
    {
        if (this.category is null)
        {
            return;
        }

        this.busy = true;
        this.message = null;
        try
        {
            await this.Session.SyncAsync();
            var content = await this.Api.ExportExcelAsync(this.category.Id);
            await this.Files.SaveAsync(CsvExporter.FileName(this.category, "xlsx"), "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", content);
            this.exportOpen = false;
        }
        catch (Exception exception) when (exception is HttpRequestException or ApiException or TaskCanceledException)
        {
            this.message = this.L["Category_ExportOffline"];
        }
        finally
        {
            this.busy = false;
        }
    }

    /// <summary>
    /// Maps record kinds to icon names. Kinds not listed fall back to the list icon.
    /// </summary>
    private static string RecordIcon(string kind) => kind switch
    {
        "LowestPeriod" or "HighestPeriod" => "trophy",
        "BestDay" => "star",
        "Total" => "layers",
        "LongestStreak" => "flame",
        _ => "list",
    };

    /// <summary>
    /// Streaks show as a whole number followed by the plural of their unit, and entry counts as a
    /// whole number. Any other kind is a whole number for note-only categories, or is formatted
    /// through the record's own field, or through the summary field when the record has no field
    /// id.
    /// </summary>
    private string RecordValue(RecordItem record)
    {
        switch (record.Kind)
        {
            case "LongestStreak":
                return $"{Display.Number((long)record.Value)} {this.L[$"Unit_{record.Unit}_Plural"]}";
            case "Entries":
                return Display.Number((long)record.Value);
            default:
                if (this.category!.IsNoteOnly)
                {
                    return Display.Number((long)record.Value);
                }

                var field = record.FieldId is { } id ? this.category.Field(id) : this.summary?.Field;
                return Display.Value(field, record.Value);
        }
    }

    /// <summary>
    /// Totals and entry counts read as since a date, streaks as until a period, and all other kinds
    /// as the period itself. A missing unit falls back to the enum's default value.
    /// </summary>
    private string RecordWhen(RecordItem record) => record.Kind switch
    {
        "Total" or "Entries" => this.L["Record_Since", Display.Date(record.Start)],
        "LongestStreak" => this.L["Record_Until", Display.PeriodLabel(this.L, record.Start, record.Unit.GetValueOrDefault())],
        _ => Display.PeriodLabel(this.L, record.Start, record.Unit.GetValueOrDefault()),
    };

    /// <summary>
    /// Parses both colours as #RRGGBB, reading three two-digit hex pairs after the first character,
    /// so any other format throws. Each channel is interpolated linearly: amount 0 keeps the colour
    /// and 1 gives the background. For example, a channel of 200 over 0 at 0.55 gives 90.
    /// </summary>
    private static string Blend(string color, string background, double amount)
    {
        static (int R, int G, int B) Split(string hex) => (
            Convert.ToInt32(hex.Substring(1, 2), 16),
            Convert.ToInt32(hex.Substring(3, 2), 16),
            Convert.ToInt32(hex.Substring(5, 2), 16));
        // Math.Round rounds midpoints to even by default, so a mix of 90.5 becomes 90.
        int Mix(int a, int b) => (int)Math.Round((a * (1 - amount)) + (b * amount));
        var (cr, cg, cb) = Split(color);
        var (br, bg, bb) = Split(background);
        return $"#{Mix(cr, br):X2}{Mix(cg, bg):X2}{Mix(cb, bb):X2}";
    }

    /// <summary>
    /// The events may fire outside the renderer's context, so the reload and re-render are
    /// marshalled through InvokeAsync.
    /// </summary>
    private void OnChanged() => this.InvokeAsync(() =>
    {
        this.Load();
        this.StateHasChanged();
    });

    /// <summary>
    /// Removes the handlers added in OnInitialized, so the long-lived store and theme stop calling
    /// into a removed page.
    /// </summary>
    public void Dispose()
    {
        this.Store.Changed -= this.OnChanged;
        this.Theme.Changed -= this.OnChanged;
    }

    /// <summary>
    /// One drill level. ParentUnit is the unit of the clicked period, Unit is the finer unit
    /// charted inside it, and From and To are that period's start and end.
    /// </summary>
    private sealed record DrillStep(PeriodUnit ParentUnit, PeriodUnit Unit, LocalDate From, LocalDate To);
}
