/*
 * Renders the achievements page as a hand-built Blazor render tree with four parts: a level ring,
 * a badge list, per-category streaks and per-category period records. On initialization the page
 * subscribes to the data store's Changed event and calls Refresh. Refresh computes three snapshots
 * (the game summary, the streak list and the record list), and the render methods only read those
 * fields. Every later store change reruns Refresh and requests a rerender through InvokeAsync, and
 * Dispose removes the handler again. The streak and record sections are left out of the markup
 * entirely when their lists are empty.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Fentevex.Core.Analytics;
using Fentevex.Shared.Components;
using Fentevex.Shared.Localization;
using Fentevex.Shared.Services;
using Fentevex.Core.Metering;
using Syncfusion.Blazor.ProgressBar;

namespace Fentevex.Shared.Pages;

/// <summary>Achievements, streaks, records, and the game layer of motivation.</summary>
[Route("/achievements")]
public class AchievementsPage : ComponentBase, IDisposable
{
    [Inject] private IStringLocalizer<AppStrings> L { get; set; } = default!;
    [Inject] private ThemeState Theme { get; set; } = default!;
    [Inject] private FentevexSession Session { get; set; } = default!;
    [Inject] private DataStore Store { get; set; } = default!;

    /// <summary>
    /// This placeholder summary has an empty badge array, so the fields read during rendering are
    /// never null. Refresh in OnInitialized replaces it before the first render.
    /// </summary>
    private GameSummary game = new(0, 1, 100, 0, 100, Array.Empty<Badge>(), 0);
    /// <summary>
    /// Each tuple pairs an active category with its computed streak. GoalStreak stays null for
    /// categories that have no goal.
    /// </summary>
    private List<(CategoryDto Category, StreakInfo Streak, int? GoalStreak)> streaks = new();
    private List<(CategoryDto Category, RecordItem Record)> records = new();

    protected override void OnInitialized()
    {
        // The subscription is undone in Dispose. Without that, the store would keep calling
        // OnChanged on a page that has left the render tree.
        Store.Changed += OnChanged;
        Refresh();
    }

    private void Refresh()
    {
        // Session.Now is read once so that the summary, streaks and records are all computed
        // against the same instant.
        var now = Session.Now;
        game = Achievements.Summarize(Store.Categories, Store.AllEntries, now);

        streaks = Store.ActiveCategories
            .Select(c =>
            {
                var entries = Store.EntriesOf(c.Id);
                // The streak is built from the entry dates alone, measured in the category's own
                // unit and ending at today's date taken from the shared instant.
                var streak = Streaks.Compute(entries.Select(e => e.Date), Streaks.UnitFor(c), now.Date);
                // Only categories with a goal get a goal streak. It is derived from the goal
                // history that GoalEvaluator.History builds with a fixed argument of 36.
                int? goal = c.Goal is null ? null
                    : GoalEvaluator.Streak(GoalEvaluator.History(c, entries, now, 36));
                return (Category: c, Streak: streak, GoalStreak: goal);
            })
            .Where(s => s.Streak.Longest > 0)
            .OrderByDescending(s => s.Streak.Current)
            .ToList();

        // Only the HighestPeriod and LowestPeriod record kinds are kept. RenderRecords turns the
        // kind into the localization key "Record_" plus the kind, so a new kind here also needs
        // matching strings.
        records = Store.ActiveCategories
            .SelectMany(c => Records.For(c, Store.EntriesOf(c.Id), now)
                .Where(r => r.Kind is "HighestPeriod" or "LowestPeriod")
                .Select(r => (Category: c, Record: r)))
            .ToList();
    }

    /// <summary>
    /// Share builds a CSS percentage from part over whole, clamped to the range 0 to 100, with one
    /// optional decimal. It uses the invariant culture so the separator is a dot whatever the UI
    /// culture is. For example, 7 of 12 gives "58.3%" and 15 of 10 gives "100%". A whole of zero or
    /// less yields "0%" instead of dividing.
    /// </summary>
    private static string Share(int part, int whole)
        => (whole <= 0 ? 0 : Math.Clamp(part * 100.0 / whole, 0, 100))
            .ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// Changed may be raised outside the renderer's context. InvokeAsync runs Refresh and
    /// StateHasChanged together on the component's dispatcher, so a render never sees half-updated
    /// fields.
    /// </summary>
    private void OnChanged() => InvokeAsync(() => { Refresh(); StateHasChanged(); });

    /// <summary>
    /// This removes the handler added in OnInitialized.
    /// </summary>
    public void Dispose() => Store.Changed -= OnChanged;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The sequence numbers are fixed literals tied to their source positions, which the
        // renderer relies on to diff trees. They are unique across all the Render methods, and the
        // footer takes 178, above all the others.
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, L["Nav_Achievements"].Value);
            title.AddMarkupContent(3, " · FenteVex");
        }));
        builder.CloseComponent();

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "page-header");
        builder.OpenElement(7, "div");
        builder.OpenElement(8, "h1");
        builder.AddAttribute(9, "class", "page-title");
        builder.AddContent(10, L["Achievements_Title"].Value);
        builder.CloseElement();
        builder.OpenElement(12, "p");
        builder.AddAttribute(13, "class", "page-subtitle");
        builder.AddContent(14, L["Achievements_Subtitle"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        RenderLevel(builder);
        RenderBadges(builder);

        // The streak and record sections are rendered only when Refresh found something to show.
        // The level and badge sections always appear.
        if (streaks.Count > 0)
            RenderStreaks(builder);

        if (records.Count > 0)
            RenderRecords(builder);

        builder.OpenComponent<AppFooter>(178);
        builder.CloseComponent();
    }

    private void RenderLevel(RenderTreeBuilder builder)
    {
        builder.OpenElement(16, "section");
        builder.AddAttribute(17, "class", "hero level");
        builder.AddAttribute(18, "aria-labelledby", "level-title");

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "level__ring");
        builder.OpenComponent<SfProgressBar>(21);
        builder.AddComponentParameter(22, "Type", ProgressType.Circular);
        builder.AddComponentParameter(23, "Width", "120px");
        builder.AddComponentParameter(24, "Height", "120px");
        builder.AddComponentParameter(25, "Minimum", 0d);
        // The ring runs from zero to LevelSpan and is filled to PointsInLevel. It therefore shows
        // progress within the current level rather than total points.
        builder.AddComponentParameter(26, "Maximum", (double)game.LevelSpan);
        builder.AddComponentParameter(27, "Value", (double)game.PointsInLevel);
        builder.AddComponentParameter(28, "TrackThickness", 10d);
        builder.AddComponentParameter(29, "ProgressThickness", 10d);
        builder.AddComponentParameter(30, "CornerRadius", CornerType.Round);
        builder.AddComponentParameter(31, "TrackColor", "rgba(252,254,253,0.2)");
        builder.AddComponentParameter(32, "ProgressColor", "#FCFEFD");
        builder.AddComponentParameter(33, "ChildContent", (RenderFragment)(bar =>
        {
            bar.OpenComponent<ProgressBarAnnotations>(34);
            bar.AddComponentParameter(35, "ChildContent", (RenderFragment)(annotations =>
            {
                annotations.OpenComponent<ProgressBarAnnotation>(36);
                annotations.AddComponentParameter(37, "ContentTemplate", (RenderFragment)(content =>
                {
                    content.OpenElement(38, "span");
                    content.AddAttribute(39, "class", "level__number");
                    content.AddContent(40, game.Level);
                    content.CloseElement();
                }));
                annotations.CloseComponent();
            }));
            bar.CloseComponent();
        }));
        // The progress bar is keyed on the theme flag. Switching between dark and light changes
        // the key, so the renderer discards the bar and creates a new instance instead of updating
        // the existing one.
        builder.SetKey(Theme.IsDark);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "level__text");
        builder.OpenElement(44, "span");
        builder.AddAttribute(45, "class", "hero__label");
        builder.AddContent(46, L["Game_LevelLabel"].Value);
        builder.CloseElement();
        builder.OpenElement(48, "h2");
        builder.AddAttribute(49, "id", "level-title");
        builder.AddAttribute(50, "class", "hero__name");
        builder.AddContent(51, L["Game_Level", game.Level].Value);
        builder.CloseElement();
        builder.OpenElement(53, "p");
        builder.AddAttribute(54, "class", "hero__description");
        // Both totals pass through Display.Number before they are placed into the localized
        // sentence.
        builder.AddContent(55, L["Game_PointsTotal", Display.Number(game.Points), Display.Number(game.Entries)].Value);
        builder.CloseElement();
        builder.OpenElement(57, "p");
        builder.AddAttribute(58, "class", "hero__description");
        // The points still needed are LevelSpan minus PointsInLevel. For example, a span of 100
        // with 40 points already in the level shows 60.
        builder.AddContent(59, L["Game_NextLevel", game.LevelSpan - game.PointsInLevel].Value);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderBadges(RenderTreeBuilder builder)
    {
        builder.OpenElement(61, "section");
        builder.AddAttribute(62, "class", "section");
        builder.AddAttribute(63, "aria-labelledby", "badges-title");
        builder.OpenElement(64, "h2");
        builder.AddAttribute(65, "id", "badges-title");
        builder.AddAttribute(66, "class", "section-label");
        // The heading counts the earned badges against all badges, for example "3" of "10".
        builder.AddContent(67, L["Achievements_Badges", game.Badges.Count(b => b.IsEarned), game.Badges.Count].Value);
        builder.CloseElement();

        builder.OpenElement(69, "ul");
        builder.AddAttribute(70, "class", "badges");

        // Earned badges come first, ordered by the most recent EarnedOn date. Badges without a
        // date sort after dated ones under descending order, so locked badges fall back to their
        // progress fraction: 3 of 4 (0.75) is listed before 1 of 4 (0.25).
        var ordered = game.Badges
            .OrderByDescending(b => b.IsEarned)
            .ThenByDescending(b => b.EarnedOn)
            .ThenByDescending(b => (double)b.Progress / b.Goal);

        foreach (var badge in ordered)
        {
            builder.OpenElement(71, "li");
            builder.AddAttribute(72, "class", "card badge " + (badge.IsEarned ? "is-earned" : "is-locked"));

            builder.OpenElement(73, "span");
            builder.AddAttribute(74, "class", "badge__sticker");
            builder.AddAttribute(75, "aria-hidden", "true");
            builder.OpenComponent<Icon>(76);
            // A badge that is not earned shows a lock icon instead of its own icon.
            builder.AddComponentParameter(77, "Name", badge.IsEarned ? badge.Icon : "lock");
            builder.AddComponentParameter(78, "Size", 28);
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(80, "span");
            builder.AddAttribute(81, "class", "badge__title");
            // The title and text keys are built from the badge key, for example key "X" becomes
            // "Badge_X_Title" and "Badge_X_Text".
            builder.AddContent(82, L["Badge_" + badge.Key + "_Title"].Value);
            builder.CloseElement();

            builder.OpenElement(84, "span");
            builder.AddAttribute(85, "class", "badge__text");
            builder.AddContent(86, L["Badge_" + badge.Key + "_Text"].Value);
            builder.CloseElement();

            // The presence of EarnedOn, not IsEarned, decides whether the earned date or the
            // progress bar is shown.
            if (badge.EarnedOn is { } earnedOn)
            {
                builder.OpenElement(87, "span");
                builder.AddAttribute(88, "class", "badge__meta");
                builder.AddContent(89, L["Badge_EarnedOn", Display.Date(earnedOn)].Value);
                builder.AddMarkupContent(90, " · +");
                builder.AddContent(91, badge.Points);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(92, "span");
                builder.AddAttribute(93, "class", "badge__progress");
                builder.AddAttribute(94, "role", "img");
                // The bar is exposed as an image, so its accessible name carries the raw progress,
                // such as "3 / 4".
                builder.AddAttribute(95, "aria-label", $"{badge.Progress} / {badge.Goal}");
                builder.OpenElement(96, "span");
                // The inner span's width is the progress share, so 3 of 4 renders as "width: 75%".
                builder.AddAttribute(97, "style", "width: " + Share(badge.Progress, badge.Goal));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(99, "span");
                builder.AddAttribute(100, "class", "badge__meta");
                builder.AddContent(101, badge.Progress);
                builder.AddContent(102, " / ");
                builder.AddContent(103, badge.Goal);
                builder.AddMarkupContent(104, " · +");
                builder.AddContent(105, badge.Points);
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderStreaks(RenderTreeBuilder builder)
    {
        builder.OpenElement(106, "section");
        builder.AddAttribute(107, "class", "section");
        builder.AddAttribute(108, "aria-labelledby", "streaks-title");
        builder.OpenElement(109, "h2");
        builder.AddAttribute(110, "id", "streaks-title");
        builder.AddAttribute(111, "class", "section-label");
        builder.AddContent(112, L["Achievements_Streaks"].Value);
        builder.CloseElement();

        builder.OpenElement(114, "ul");
        builder.AddAttribute(115, "class", "card streak-list");

        // The tuples are consumed in the order Refresh left them in, which is highest current
        // streak first.
        foreach (var (category, streak, goalStreak) in streaks)
        {
            builder.OpenElement(116, "li");
            builder.AddAttribute(117, "class", "streak-row");

            builder.OpenComponent<CategoryIcon>(118);
            builder.AddComponentParameter(119, "Icon", category.Icon);
            builder.AddComponentParameter(120, "Color", category.Color);
            builder.AddComponentParameter(121, "Size", "sm");
            builder.CloseComponent();

            builder.OpenElement(123, "a");
            builder.AddAttribute(124, "class", "streak-row__name");
            // The link is relative and points to the category's page by its id.
            builder.AddAttribute(125, "href", $"category/{category.Id}");
            builder.AddContent(126, category.Name);
            builder.CloseElement();

            builder.OpenElement(128, "span");
            builder.AddAttribute(129, "class", "streak-row__value");
            builder.AddAttribute(130, "title", L["Kpi_Streak"].Value);
            builder.OpenComponent<Icon>(131);
            builder.AddComponentParameter(132, "Name", "flame");
            builder.AddComponentParameter(133, "Size", 16);
            builder.CloseComponent();
            // The localization key is chosen by the streak's unit, so every unit value Streaks can
            // produce needs a matching "Streak_" string.
            builder.AddContent(134, L[$"Streak_{streak.Unit}", streak.Current].Value);
            builder.CloseElement();

            builder.OpenElement(136, "span");
            builder.AddAttribute(137, "class", "streak-row__meta");
            builder.AddContent(138, L["Achievements_Longest", streak.Longest].Value);
            builder.CloseElement();

            // The goal streak line appears only when a goal streak was computed and is above zero.
            // A null value or zero hides it.
            if (goalStreak is int goal && goal > 0)
            {
                builder.OpenElement(139, "span");
                builder.AddAttribute(140, "class", "streak-row__meta");
                builder.OpenComponent<Icon>(141);
                builder.AddComponentParameter(142, "Name", "target");
                builder.AddComponentParameter(143, "Size", 14);
                builder.CloseComponent();
                builder.AddContent(144, L["Achievements_GoalStreak", goal].Value);
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderRecords(RenderTreeBuilder builder)
    {
        builder.OpenElement(145, "section");
        builder.AddAttribute(146, "class", "section");
        builder.AddAttribute(147, "aria-labelledby", "records-title");
        builder.OpenElement(148, "h2");
        builder.AddAttribute(149, "id", "records-title");
        builder.AddAttribute(150, "class", "section-label");
        builder.AddContent(151, L["Achievements_Records"].Value);
        builder.CloseElement();

        builder.OpenElement(153, "div");
        builder.AddAttribute(154, "class", "records");

        foreach (var (category, record) in records)
        {
            // A record tied to a specific field is formatted with that field, and otherwise with
            // the category's primary field.
            var field = record.FieldId is Guid fieldId ? category.Field(fieldId) : category.PrimaryField;

            builder.OpenElement(155, "a");
            builder.AddAttribute(156, "class", "card record");
            builder.AddAttribute(157, "href", $"category/{category.Id}");

            builder.OpenElement(158, "span");
            builder.AddAttribute(159, "class", "record__icon");
            builder.AddAttribute(160, "aria-hidden", "true");
            builder.OpenComponent<Icon>(161);
            builder.AddComponentParameter(162, "Name", "trophy");
            builder.AddComponentParameter(163, "Size", 20);
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(165, "span");
            builder.AddAttribute(166, "class", "record__title");
            builder.AddContent(167, category.Name);
            builder.AddMarkupContent(168, " · ");
            builder.AddContent(169, L["Record_" + record.Kind].Value);
            builder.CloseElement();

            builder.OpenElement(171, "span");
            builder.AddAttribute(172, "class", "record__value");
            // The value is formatted by Display.Value using the chosen field, so units and
            // precision follow that field.
            builder.AddContent(173, Display.Value(field, record.Value, null));
            builder.CloseElement();

            builder.OpenElement(175, "span");
            builder.AddAttribute(176, "class", "record__when");
            // A record without a period unit is labelled as a month.
            builder.AddContent(177, Display.PeriodLabel(L, record.Start, record.Unit ?? PeriodUnit.Month));
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }
}
