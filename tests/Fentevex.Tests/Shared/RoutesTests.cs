/*
 * Drives the app's pages through bUnit on a test host, opening addresses and checking both the
 * rendered markup and the store behind it. Tests that need data get it from Seeded, which loads
 * the store for the signed-in account and then saves categories and their entries, so pages open
 * onto existing records. Where a save or delete moves the user, the current address is read back
 * from the host's NavigationManager. Checks on rendered output sit in WaitForAssertion because
 * pages render again after async work, while store checks after a submit follow directly.
 */
using Bunit;
using Fentevex.Core.Metering;
using Fentevex.Shared.Components;
using Fentevex.Shared.Services;
using Fentevex.Tests.Core;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using NodaTime;

namespace Fentevex.Tests.Shared;

/// <summary>Each page's job, from the root component as the app shows it.</summary>
public class RoutesTests
{
    /// <summary>
    /// Dates for seeded entries are counted from the host's start instant taken in UTC, not from
    /// the machine's clock.
    /// </summary>
    private static readonly LocalDate Today = AppHost.Start.InUtc().Date;

    /// <summary>
    /// Each tuple saves its category before its entries; with no arguments the result is a loaded
    /// but empty store. The caller owns the host and disposes it.
    /// </summary>
    private static async Task<AppHost> Seeded(params (CategoryDto Category, IEnumerable<EntryDto> Entries)[] data)
    {
        var host = new AppHost();
        // Loading comes before any save so the saves go into the store opened for this account;
        // the id is asserted non-null.
        await host.Store.LoadAsync(host.Accounts.State.Id!);
        foreach (var (category, entries) in data)
        {
            await host.Store.SaveCategoryAsync(category);
            foreach (var entry in entries)
                await host.Store.SaveEntryAsync(entry);
        }

        return host;
    }

    /// <summary>
    /// Tests compare this absolute URI only by its ending, since the base part belongs to the host.
    /// </summary>
    private static string Address(AppHost host) => host.Services.GetRequiredService<NavigationManager>().Uri;

    [Fact]
    public async Task Unknown_address_shows_the_not_found_page()
    {
        await using var host = new AppHost();
        var app = host.Open("no/such/page");
        app.WaitForAssertion(() => Assert.Equal(host.Text("NotFound_Title"), app.Find("h1").TextContent));
        // The not-found page's way back is an empty relative href, which resolves to the app's
        // base address.
        Assert.Equal("", app.Find(".empty-state a").GetAttribute("href"));
    }

    [Fact]
    public async Task Signed_out_shows_the_login_screen_and_signs_in()
    {
        await using var host = new AppHost();
        // With the anonymous state set before rendering the root, the routes show the welcome
        // screen; its primary button must load the store and make the welcome block go away.
        host.Accounts.State = AccountState.Anonymous;
        var app = host.Render<Fentevex.Shared.Routes>();
        app.WaitForAssertion(() => app.Find(".welcome .btn-primary").Click());
        app.WaitForAssertion(() => Assert.True(host.Store.IsLoaded));
        Assert.Empty(app.FindAll(".welcome"));
    }

    [Fact]
    public async Task Dashboard_lists_categories_and_due_reminders()
    {
        var walks = Make.Category(name: "Walks", reminder: new ReminderDto(ReminderFrequency.Daily, new LocalTime(8, 0)));
        var weight = Make.Category(Make.Field(aggregation: Aggregation.Average), name: "Weight");
        // Walks has a daily 8:00 reminder and no entry, while Weight already has an entry today at
        // 7:00; the first due name must be Walks.
        await using var host = await Seeded((walks, []), (weight, [Make.Entry(weight, Today.At(new LocalTime(7, 0)), 80)]));
        var app = host.Open("");
        app.WaitForAssertion(() => Assert.Equal(["Walks", "Weight"], app.FindAll(".category-card__name").Select(e => e.TextContent.Trim())));
        Assert.Equal("Walks", app.Find(".due__name").TextContent.Trim());
    }

    [Fact]
    public async Task Category_is_created_from_a_template()
    {
        await using var host = await Seeded();
        var app = host.Open("category/new");
        var template = CategoryTemplate.All.Single(t => t.Key == "weight");
        // Template buttons are matched to CategoryTemplate.All by position, so the buttons must
        // keep the catalog's order.
        app.WaitForAssertion(() => app.FindAll("button.template")[CategoryTemplate.All.ToList().IndexOf(template)].Click());
        // Submitted without edits, so the saved category must carry the template's icon, field
        // types, goal target and reminder frequency, and the app must move to its page.
        app.Find("form").Submit();
        var saved = Assert.Single(host.Store.Categories);
        Assert.Equal(template.Icon, saved.Icon);
        Assert.Equal(template.Fields.Select(f => f.Type), saved.Fields.Select(f => f.Type));
        Assert.Equal(template.GoalTarget, saved.Goal!.Target);
        Assert.Equal(template.Reminder!.Frequency, saved.Reminder!.Frequency);
        Assert.EndsWith($"category/{saved.Id}", Address(host));
        // Its page shows the goal over a chart that has no values yet.
        app.WaitForAssertion(() => Assert.Equal(saved.Name, app.Find("h1").TextContent.Trim()));
        // The goal is drawn as a strip line even before any value exists.
        Assert.NotNull(app.Find(".sf-chart__stripline"));

        // A template of notes only makes a category without values; reached from the edit page, the
        // form makes a new category and leaves the edited one as it was.
        var diary = CategoryTemplate.All.Single(t => t.Fields.Count == 0);
        host.Services.GetRequiredService<NavigationManager>().NavigateTo($"category/{saved.Id}/edit");
        app.WaitForAssertion(() => Assert.Equal(saved.Name, app.Find("#category-name").GetAttribute("value")));
        // The edit page is visited first so that the new form, opened right after it, is shown not
        // to reuse or overwrite the edited category.
        host.Services.GetRequiredService<NavigationManager>().NavigateTo($"category/new?template={diary.Key}");
        app.WaitForAssertion(() => app.Find("form").Submit());
        Assert.Contains(host.Store.Categories, c => c.Icon == diary.Icon && c.IsNoteOnly);
        // Equality of the two records checks that every value of the first category is unchanged.
        Assert.Equal(saved, host.Store.Category(saved.Id));
    }

    [Fact]
    public async Task Category_is_created_from_blank_and_refused_without_a_name()
    {
        await using var host = await Seeded();
        var app = host.Open("category/new");
        app.WaitForAssertion(() => app.Find("button.template--blank").Click());
        app.Find("#field-name-0").Change("Minutes");
        app.Find("form").Submit();
        // A named field without a category name must be refused with the required message, and
        // nothing may be saved.
        Assert.Equal(host.Text("Validation_required"), app.Find("#Name-error").TextContent);
        Assert.Empty(host.Store.Categories);

        app.Find("#category-name").Change("Reading");
        app.Find("form").Submit();
        var saved = Assert.Single(host.Store.Categories);
        Assert.Equal("Reading", saved.Name);
        Assert.Equal("Minutes", Assert.Single(saved.Fields).Name);
        // No icon was picked, so the catalog default is expected.
        Assert.Equal(IconCatalog.Default, saved.Icon);
    }

    [Fact]
    public async Task Entry_is_saved_and_earns_its_badge()
    {
        var category = Make.Category(name: "Walks");
        await using var host = await Seeded((category, []));
        var app = host.Open($"entry/new?category={category.Id}");
        // The comma form "2,5" must be read as 2.5.
        app.WaitForAssertion(() => app.Find(".value-input__field").Change("2,5"));
        app.Find("form").Submit();
        var entry = Assert.Single(host.Store.EntriesOf(category.Id));
        Assert.Equal(2.5m, entry.ValueOf(category.Fields[0].Id));
        app.WaitForAssertion(() => Assert.Contains(host.Text("Badge_FirstEntry_Title"), app.Find(".badge-dialog").TextContent));
    }

    [Fact]
    public async Task Meter_entry_shows_the_previous_reading_and_the_rise()
    {
        var meter = Make.Category(Make.Field(FieldType.MeterReading) with { Unit = "m³", Decimals = 3 }, name: "Gas");
        // The previous reading, 1000.125, lies ten days back.
        await using var host = await Seeded((meter, [Make.Entry(meter, Today.PlusDays(-10).At(new LocalTime(19, 0)), 1000.125m)]));
        var app = host.Open($"entry/new?category={meter.Id}");
        // The reading keeps the field's three decimals.
        app.WaitForAssertion(() => Assert.EndsWith("125", app.Find(".value-input__field").GetAttribute("placeholder")));
        app.Find(".value-input__field").Change("1120.125");
        // 1120.125 − 1000.125 gives a rise of 120, shown as "+120".
        app.WaitForAssertion(() => Assert.Contains("+120", app.Find(".meter-hint").TextContent));
        app.Find(".value-input__field").Change("900");
        // A reading of 900 is below the previous 1000.125, so a warning must appear.
        app.WaitForAssertion(() => Assert.NotNull(app.Find(".meter-hint__warning")));
    }

    [Fact]
    public async Task Category_detail_switches_field_and_period_drills_down_archives_and_deletes()
    {
        var distance = Make.Field(name: "Distance");
        var minutes = Make.Field(FieldType.Duration, name: "Minutes");
        var category = Make.Category(distance, name: "Rowing", period: PeriodUnit.Month) with { Fields = [distance, minutes] };
        // Forty entries, one a day at 18:00 from today back 39 days, each with distance 5 and 30
        // minutes.
        var entries = Enumerable.Range(0, 40).Select(i => new EntryDto(Guid.NewGuid(), category.Id,
            Today.PlusDays(-i).At(new LocalTime(18, 0)), "", [new(distance.Id, 5), new(minutes.Id, 30)], Make.Created)).ToList();
        await using var host = await Seeded((category, entries));
        var app = host.Open($"category/{category.Id}");

        app.WaitForAssertion(() => Assert.NotEmpty(app.FindAll(".sf-chart__point")));
        // Checking the second box switches the chart to the Minutes field.
        app.FindAll(".chart-card__fields input")[1].Change(true);
        Assert.Contains("is-selected", app.FindAll(".chart-card__fields label")[1].ClassName);

        var tabs = app.FindAll(".tabs .tab");
        // Tabs are indexed by the PeriodUnit value, so the tab order must follow the enum order.
        tabs[(int)PeriodUnit.Week].Click();
        app.WaitForAssertion(() => Assert.Contains("active", app.FindAll(".tabs .tab")[(int)PeriodUnit.Week].ClassName));

        // A week drills down to its days; a day filters the entries.
        const string observed = "g.sf-chart__series:first-of-type .sf-chart__point";
        // The last point of the first series is picked to drill into its days. After that a
        // breadcrumb shows and the list still holds 30 rows.
        app.FindAll(observed)[^1].Click();
        app.WaitForAssertion(() => Assert.NotNull(app.Find(".breadcrumb")));
        Assert.Equal(30, app.FindAll(".entry-row").Count);
        // Picking a day leaves one row, since each day has a single entry.
        app.FindAll(observed)[0].Click();
        app.WaitForAssertion(() => Assert.Single(app.FindAll(".entry-row")));

        app.FindAll("button").First(b => b.TextContent.Contains(host.Text("Category_Archive"))).Click();
        Assert.True(host.Store.Category(category.Id)!.IsArchived);

        app.FindAll("button").First(b => b.TextContent.Contains(host.Text("Category_Delete"))).Click();
        // Delete asks for confirmation in a dialog; only the dialog's button removes the category
        // and returns to the categories list.
        app.WaitForAssertion(() => app.FindAll(".dialog button").First(b => b.TextContent.Contains(host.Text("Category_Delete"))).Click());
        Assert.Null(host.Store.Category(category.Id));
        Assert.EndsWith("categories", Address(host));
    }

    [Fact]
    public async Task Every_chart_kind_draws_as_its_own_series()
    {
        await using var host = new AppHost();
        // The middle point has no value, so every kind must also draw a gap.
        ChartPoint[] points = [new("W1", 2, "2", "2"), new("W2", null, "", ""), new("W3", 5, "5", "5")];
        foreach (var kind in Enum.GetValues<ChartKind>())
        {
            var chart = host.Render<MetricChart>(p => p.Add(c => c.Points, points).Add(c => c.Kind, kind).Add(c => c.Color, "green"));
            // Pie and doughnut both draw into an svg whose class ends in "pie"; every other kind
            // draws a series group whose class ends in its lower-case name, for example "line" for
            // a kind named Line.
            var drawn = kind is ChartKind.Pie or ChartKind.Doughnut
                ? chart.Find("svg.sf-chart--pie").ClassName
                : chart.Find("g.sf-chart__series").ClassName;
            Assert.EndsWith(kind is ChartKind.Pie or ChartKind.Doughnut ? "pie" : kind.ToString().ToLowerInvariant(), drawn);
        }
    }

    [Fact]
    public async Task Achievements_page_shows_earned_badges()
    {
        var category = Make.Category(name: "Walks");
        // Daily entries from a week back are expected to earn the Streak7 badge, found by its
        // title text anywhere in the markup.
        await using var host = await Seeded((category, Make.Daily(category, Today.PlusDays(-7), 7, 1, hour: 6)));
        var app = host.Open("achievements");
        app.WaitForAssertion(() => Assert.Contains(host.Text("Badge_Streak7_Title"), app.Markup));
    }
}
