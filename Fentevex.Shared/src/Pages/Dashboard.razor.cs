/*
 * Renders the home page by hand into a Blazor render tree: a greeting header, then either an
 * onboarding panel or the due notice, the level spotlight and one card per active category.
 * OnInitializedAsync subscribes to store and theme change events, fills the derived fields through
 * Refresh, then reads the account name for the greeting. Refresh is the only place that writes
 * summaries, due, game, latestBadge and bestStreak, and BuildRenderTree and its helpers only read
 * them. OnChanged reruns Refresh on the renderer's dispatcher and asks for a re-render. Dispose
 * removes the two handlers added at initialization.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Fentevex.Core.Analytics;
using Fentevex.Core.Metering;
using Fentevex.Shared.Components;
using Fentevex.Shared.Localization;
using Fentevex.Shared.Services;

namespace Fentevex.Shared.Pages;

/// <summary>The board: one card per tracked category with its latest value and a short
/// history, plus anything that has come due.</summary>
[Route("/")]
public class Dashboard : ComponentBase, IDisposable
{
    /// <summary>
    /// The framework sets each injected property before OnInitializedAsync runs; the null!
    /// initializers only quiet nullable warnings until then.
    /// </summary>
    [Inject]
    private IStringLocalizer<AppStrings> L
    {
        get;
        set;
    } = null!;

    [Inject]
    private ThemeState Theme
    {
        get;
        set;
    } = null!;

    [Inject]
    private IAccountService Accounts
    {
        get;
        set;
    } = null!;

    [Inject]
    private FentevexSession Session
    {
        get;
        set;
    } = null!;

    [Inject]
    private DataStore Store
    {
        get;
        set;
    } = null!;

    /// <summary>
    /// One summary per active category, in the order Store.ActiveCategories yields them; an empty
    /// list switches the page to the onboarding panel.
    /// </summary>
    private List<CategorySummary> summaries = [];

    /// <summary>
    /// The subset of summaries whose IsDue is set, in the same order; when it is empty the due
    /// notice is left out.
    /// </summary>
    private List<CategorySummary> due = [];

    /// <summary>
    /// Null only before the first Refresh, which runs ahead of the first await in
    /// OnInitializedAsync, so it is set by the time the first render reads it.
    /// </summary>
    private GameSummary? game;

    /// <summary>
    /// The most recently earned badge, or null when none is earned; it is shown only when no streak
    /// above 1 takes its place.
    /// </summary>
    private Badge? latestBadge;

    /// <summary>
    /// The streak with the highest Current across all summaries, or the default when there are no
    /// summaries.
    /// </summary>
    private StreakInfo? bestStreak;

    /// <summary>
    /// Null makes the header fall back to the plain title instead of the greeting.
    /// </summary>
    private string? firstName;

    protected override async Task OnInitializedAsync()
    {
        // Both subscriptions are removed in Dispose, so any new event added here needs a matching
        // removal there.
        Store.Changed += OnChanged;
        Theme.Changed += OnChanged;
        // Runs before the await so the first render, which can happen while the account call is
        // pending, already has data.
        Refresh();

        // The account is read only here; OnChanged never rereads it, so the greeting does not
        // follow later account changes.
        var account = await Accounts.GetStateAsync();
        var name = account.Name;
        // Takes the first space-separated word: "Ana Maria Lopes" gives "Ana" and "  Ana" gives
        // "Ana". A name containing '@' gives null. A null or empty name gives null, and a name of
        // only spaces splits to nothing, so FirstOrDefault also gives null.
        firstName = name is { Length: > 0 } && !name.Contains('@')
            ? name.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()
            : null;
    }

    /// <summary>The data that feeds the cards, recomputed whenever the stored data or the theme
    /// changes.</summary>
    private void Refresh()
    {
        // A single instant is read once and shared by every summary and by the achievements, so
        // all of them are judged against the same moment.
        var now = Session.Now;
        summaries = Store.ActiveCategories.Select(c => CategorySummary.Create(c, Store.EntriesOf(c.Id), now)).ToList();
        due = summaries.Where(s => s.IsDue).ToList();
        // Achievements are computed over all categories and all entries, not only the active ones
        // used for the cards.
        game = Achievements.Summarize(Store.Categories, Store.AllEntries, now);
        // Orders earned badges newest first and takes the first one, or null when none are earned.
        latestBadge = game.Badges
            .Where(b => b.IsEarned)
            .OrderByDescending(b => b.EarnedOn)
            .FirstOrDefault();
        // OrderByDescending is stable, so when streaks tie, the one from the earlier summary in
        // the list wins.
        bestStreak = summaries.Select(s => s.Streak).OrderByDescending(s => s.Current).FirstOrDefault();
    }

    /// <summary>
    /// Gives a CSS width such as Percent(3, 8) = "37.5%" or Percent(1, 3) = "33.3%". A whole of
    /// zero or less gives "0%", and part over whole is clamped to "100%". The invariant culture
    /// keeps '.' as the decimal point.
    /// </summary>
    private static string Percent(int part, int whole) =>
        (whole <= 0 ? 0 : Math.Clamp(part * 100.0 / whole, 0, 100)).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// Change events may be raised off the renderer's context; InvokeAsync moves both the
    /// recomputation and the re-render onto it. The returned task is not awaited.
    /// </summary>
    private void OnChanged() => InvokeAsync(() =>
        {
            Refresh();
            StateHasChanged();
        });

    public void Dispose()
    {
        Store.Changed -= OnChanged;
        Theme.Changed -= OnChanged;
    }

    /// <summary>
    /// Each builder call carries a fixed sequence number that the diff uses to match output between
    /// renders, so every call site keeps its own literal number. Numbers inside a loop body repeat
    /// for each item.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, L["Nav_Dashboard"].Value);
            title.AddMarkupContent(3, " · FenteVex");
        }));
        builder.CloseComponent();

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "page-header");
        builder.OpenElement(7, "div");
        builder.OpenElement(8, "h1");
        builder.AddAttribute(9, "class", "page-title");
        // The greeting resource is formatted with the first name; without one the untemplated
        // title is used.
        builder.AddContent(10, (firstName is null ? L["Dashboard_Title"] : L["Dashboard_Hello", firstName]).Value);
        builder.CloseElement();
        builder.OpenElement(12, "p");
        builder.AddAttribute(13, "class", "page-subtitle");
        builder.AddContent(14, Display.DayLong(Session.Today));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // With no active categories the method returns here, so the due notice, spotlight, card
        // list and footer are not rendered.
        if (summaries.Count == 0)
        {
            RenderOnboarding(builder);
            return;
        }

        if (due.Count > 0)
        {
            RenderDue(builder);
        }

        // Refresh assigns game from Achievements.Summarize on every run, which is what the
        // null-forgiving operator relies on.
        RenderGame(builder, game!);

        builder.OpenElement(116, "div");
        builder.AddAttribute(117, "class", "category-list");
        // RenderCard keys each card by category id, so reordering or removing categories keeps
        // each card's element matched.
        foreach (var summary in summaries)
        {
            RenderCard(builder, summary);
        }
        builder.CloseElement();

        builder.OpenComponent<AppFooter>(197);
        builder.CloseComponent();
    }

    /// <summary>Shown while nothing is tracked yet: a welcome and a few templates to start from.</summary>
    private void RenderOnboarding(RenderTreeBuilder builder)
    {
        // The aria-labelledby value points at the id given to the h2 below, and the two must stay
        // equal.
        builder.OpenElement(15, "section");
        builder.AddAttribute(16, "class", "card empty-state onboarding");
        builder.AddAttribute(17, "aria-labelledby", "empty-title");
        builder.OpenComponent<BrandMark>(18);
        builder.AddComponentParameter(19, "Size", "lg");
        builder.CloseComponent();
        builder.OpenElement(21, "h2");
        builder.AddAttribute(22, "id", "empty-title");
        builder.AddAttribute(23, "class", "empty-state__title");
        builder.AddContent(24, L["Dashboard_EmptyTitle"].Value);
        builder.CloseElement();
        builder.OpenElement(26, "p");
        builder.AddAttribute(27, "class", "empty-state__text");
        builder.AddContent(28, L["Dashboard_EmptyText"].Value);
        builder.CloseElement();

        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "template-chips");
        // Shows at most eight templates. The link carries the template key, and the label is
        // looked up as "Template_{Key}_Name", so every template key needs that resource.
        foreach (var template in CategoryTemplate.All.Take(8))
        {
            builder.OpenElement(32, "a");
            builder.AddAttribute(33, "class", "template-chip");
            builder.AddAttribute(34, "href", "category/new?template=" + template.Key);
            builder.OpenComponent<CategoryIcon>(35);
            builder.AddComponentParameter(36, "Icon", template.Icon);
            builder.AddComponentParameter(37, "Color", template.Color);
            builder.AddComponentParameter(38, "Size", "sm");
            builder.CloseComponent();
            builder.AddContent(39, L["Template_" + template.Key + "_Name"].Value);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(41, "a");
        builder.AddAttribute(42, "class", "btn btn-primary");
        builder.AddAttribute(43, "href", "category/new");
        builder.OpenComponent<Icon>(44);
        builder.AddComponentParameter(45, "Name", "plus");
        builder.AddComponentParameter(46, "Size", 18);
        builder.CloseComponent();
        builder.AddContent(47, L["Categories_New"].Value);
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Lists each due category with its icon, its name and a link that opens a new entry with that
    /// category's id in the query.
    /// </summary>
    private void RenderDue(RenderTreeBuilder builder)
    {
        builder.OpenElement(48, "section");
        builder.AddAttribute(49, "class", "notice notice--info due");
        builder.AddAttribute(50, "aria-labelledby", "due-title");
        builder.OpenElement(51, "h2");
        builder.AddAttribute(52, "id", "due-title");
        builder.AddAttribute(53, "class", "group-label");
        builder.OpenComponent<Icon>(54);
        builder.AddComponentParameter(55, "Name", "bell");
        builder.AddComponentParameter(56, "Size", 18);
        builder.CloseComponent();
        builder.AddContent(57, L["Dashboard_Due"].Value);
        builder.CloseElement();

        builder.OpenElement(59, "ul");
        builder.AddAttribute(60, "class", "due__list");
        foreach (var item in due)
        {
            builder.OpenElement(61, "li");
            builder.AddAttribute(62, "class", "due__item");
            builder.OpenComponent<CategoryIcon>(63);
            builder.AddComponentParameter(64, "Icon", item.Category.Icon);
            builder.AddComponentParameter(65, "Color", item.Category.Color);
            builder.AddComponentParameter(66, "Size", "sm");
            builder.CloseComponent();
            builder.OpenElement(68, "span");
            builder.AddAttribute(69, "class", "due__name");
            builder.AddContent(70, item.Category.Name);
            builder.CloseElement();
            builder.OpenElement(72, "a");
            builder.AddAttribute(73, "class", "btn btn-secondary btn-small");
            builder.AddAttribute(74, "href", $"entry/new?category={item.Category.Id}");
            builder.AddContent(75, L["Dashboard_Record"].Value);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>Level, points and progress towards the next level, with the best running streak
    /// or else the most recently earned badge.</summary>
    private void RenderGame(RenderTreeBuilder builder, GameSummary summary)
    {
        // Points still needed for the next level: with a LevelSpan of 200 and 150 PointsInLevel
        // this is 50, and the bar below gets width "75%".
        var remaining = summary.LevelSpan - summary.PointsInLevel;

        builder.OpenElement(76, "a");
        builder.AddAttribute(77, "class", "spotlight game");
        builder.AddAttribute(78, "href", "achievements");
        builder.OpenElement(79, "span");
        builder.AddAttribute(80, "class", "spotlight__label");
        builder.AddContent(81, L["Dashboard_Progress"].Value);
        builder.CloseElement();

        builder.OpenElement(83, "span");
        builder.AddAttribute(84, "class", "game__level");
        builder.OpenElement(85, "span");
        builder.AddAttribute(86, "class", "spotlight__value");
        builder.AddContent(87, L["Game_Level", summary.Level].Value);
        builder.CloseElement();
        builder.OpenElement(89, "span");
        builder.AddAttribute(90, "class", "spotlight__badge");
        builder.AddContent(91, L["Game_Points", Display.Number(summary.Points)].Value);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(93, "span");
        builder.AddAttribute(94, "class", "game__bar");
        builder.AddAttribute(95, "role", "img");
        // The same next-level text is also shown as visible text in the footer, so the bar's label
        // and the footer match.
        builder.AddAttribute(96, "aria-label", L["Game_NextLevel", remaining].Value);
        builder.OpenElement(97, "span");
        builder.AddAttribute(98, "style", "width: " + Percent(summary.PointsInLevel, summary.LevelSpan));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(100, "span");
        builder.AddAttribute(101, "class", "spotlight__footer");
        builder.OpenElement(102, "span");
        builder.AddContent(103, L["Game_NextLevel", remaining].Value);
        builder.CloseElement();
        // A streak appears only when its Current is above 1. Otherwise the latest earned badge is
        // shown, and with neither the footer holds just the next-level text. The resource key is
        // built from the streak's Unit, so each unit needs a "Streak_{Unit}" string.
        if (bestStreak is { Current: > 1 } streak)
        {
            builder.OpenElement(104, "span");
            builder.AddAttribute(105, "class", "game__streak");
            builder.OpenComponent<Icon>(106);
            builder.AddComponentParameter(107, "Name", "flame");
            builder.AddComponentParameter(108, "Size", 16);
            builder.CloseComponent();
            builder.AddContent(109, L[$"Streak_{streak.Unit}", streak.Current].Value);
            builder.CloseElement();
        }
        else if (latestBadge is { } badge)
        {
            builder.OpenElement(110, "span");
            builder.AddAttribute(111, "class", "game__streak");
            builder.OpenComponent<Icon>(112);
            builder.AddComponentParameter(113, "Name", badge.Icon);
            builder.AddComponentParameter(114, "Size", 16);
            builder.CloseComponent();
            // Badge titles are looked up as "Badge_{Key}_Title", so every badge key needs that
            // resource.
            builder.AddContent(115, L["Badge_" + badge.Key + "_Title"].Value);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderCard(RenderTreeBuilder builder, CategorySummary summary)
    {
        var category = summary.Category;
        // The accent comes from the current theme palette at render time, which is why a theme
        // change also triggers a re-render.
        var accent = Theme.Palette.Accent(category.Color);

        builder.OpenElement(118, "article");
        builder.AddAttribute(119, "class", "card category-card");
        // Exposes the accent to the card's styles as the CSS custom property --cat.
        builder.AddAttribute(120, "style", "--cat: " + accent);
        builder.SetKey(category.Id);

        builder.OpenElement(121, "a");
        builder.AddAttribute(122, "class", "category-card__header");
        builder.AddAttribute(123, "href", $"category/{category.Id}");
        builder.OpenComponent<CategoryIcon>(124);
        builder.AddComponentParameter(125, "Icon", category.Icon);
        builder.AddComponentParameter(126, "Color", category.Color);
        builder.CloseComponent();
        builder.OpenElement(128, "div");
        builder.AddAttribute(129, "class", "category-card__title");
        builder.OpenElement(130, "h2");
        builder.AddAttribute(131, "class", "category-card__name");
        builder.AddContent(132, category.Name);
        builder.CloseElement();
        builder.OpenElement(134, "p");
        builder.AddAttribute(135, "class", "category-meta");
        // Labels the current period by its start date, falling back to today when the summary has
        // no current period.
        builder.AddContent(136, Display.PeriodLabel(L, summary.Current?.Start ?? Session.Today, summary.Unit));
        builder.AddMarkupContent(137, " · ");
        builder.AddContent(138, Display.AggregationLabel(L, summary.Field));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenComponent<Icon>(140);
        builder.AddComponentParameter(141, "Name", "chevron-right");
        builder.AddComponentParameter(142, "Size", 20);
        builder.AddComponentParameter(143, "CssClass", "category-card__chevron");
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(145, "div");
        builder.AddAttribute(146, "class", "category-card__body");
        builder.OpenElement(147, "div");
        builder.AddAttribute(148, "class", "category-card__figure");
        builder.OpenElement(149, "span");
        builder.AddAttribute(150, "class", "category-card__value");
        // Note-only categories show the current value as a whole number, using 0 when there is no
        // current period. Other categories format the possibly null value through their field.
        builder.AddContent(151, category.IsNoteOnly
            ? Display.Number(summary.Current?.Value ?? 0m, 0)
            : Display.Value(summary.Field, summary.Current?.Value));
        builder.CloseElement();
        // The trend shows only when there is a change and no goal, since the goal block takes its
        // place. A change of exactly 0 counts as rising.
        if (summary.Change is { } change && summary.Goal is null)
        {
            var rising = change >= 0m;
            builder.OpenElement(152, "span");
            builder.AddAttribute(153, "class", "trend-delta " + (rising ? "is-up" : "is-down"));
            builder.OpenComponent<Icon>(154);
            builder.AddComponentParameter(155, "Name", rising ? "trending-up" : "trending-down");
            builder.AddComponentParameter(156, "Size", 14);
            builder.CloseComponent();
            builder.AddContent(157, Display.Percent((double)change));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.OpenComponent<MiniBars>(159);
        builder.AddComponentParameter(160, "Values", summary.Recent);
        // The bars get a target line only when the category has a goal; otherwise null is passed.
        builder.AddComponentParameter(161, "Target", summary.Goal?.Goal.Target);
        builder.AddComponentParameter(162, "Color", accent);
        builder.CloseComponent();
        builder.CloseElement();

        // Shows the goal text, its status chip and a progress bar without a legend.
        if (summary.Goal is { } goal)
        {
            builder.OpenElement(163, "div");
            builder.AddAttribute(164, "class", "category-card__goal");
            builder.OpenElement(165, "div");
            builder.AddAttribute(166, "class", "category-card__goal-head");
            builder.OpenElement(167, "span");
            builder.AddAttribute(168, "class", "category-meta");
            builder.AddContent(169, Display.Goal(L, goal.Goal, goal.Field));
            builder.CloseElement();
            builder.OpenComponent<StatusChip>(171);
            builder.AddComponentParameter(172, "State", goal.State);
            builder.CloseComponent();
            builder.CloseElement();
            builder.OpenComponent<GoalBar>(174);
            builder.AddComponentParameter(175, "Status", goal);
            builder.AddComponentParameter(176, "ShowLegend", false);
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.OpenElement(177, "div");
        builder.AddAttribute(178, "class", "category-card__next");
        builder.OpenComponent<Icon>(179);
        builder.AddComponentParameter(180, "Name", "clock");
        builder.AddComponentParameter(181, "Size", 16);
        builder.CloseComponent();
        builder.OpenElement(183, "span");
        // The last entry's date is described relative to today; categories with no entries get a
        // fixed "no entry" text instead.
        if (summary.LastEntry is { } last)
        {
            builder.AddContent(184, L["Dashboard_LastEntry", Display.Ago(L, last.Date, Session.Today)].Value);
        }
        else
        {
            builder.AddContent(185, L["Dashboard_NoEntry"].Value);
        }
        builder.CloseElement();
        // Marks the card itself as due, in addition to its line in the notice at the top.
        if (summary.IsDue)
        {
            builder.OpenElement(186, "span");
            builder.AddAttribute(187, "class", "pill pill--due");
            builder.AddContent(188, L["Dashboard_DueShort"].Value);
            builder.CloseElement();
        }
        // The same localized text is used for both aria-label and title, because the link shows
        // only an icon.
        var addLabel = L["Category_AddEntryFor", category.Name].Value;
        builder.OpenElement(189, "a");
        builder.AddAttribute(190, "class", "icon-btn category-card__add");
        builder.AddAttribute(191, "href", $"entry/new?category={category.Id}");
        builder.AddAttribute(192, "aria-label", addLabel);
        builder.AddAttribute(193, "title", addLabel);
        builder.OpenComponent<Icon>(194);
        builder.AddComponentParameter(195, "Name", "plus");
        builder.AddComponentParameter(196, "Size", 20);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }
}
