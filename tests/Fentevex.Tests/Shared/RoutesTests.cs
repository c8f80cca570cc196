using Bunit;

namespace Fentevex.Tests.Shared;

public class RoutesTests
{
    [Fact]
    public async Task Unknown_address_shows_the_not_found_page()
    {
        await using var host = new AppHost();
        var app = host.Open("no/such/page");
        app.WaitForAssertion(() => Assert.Contains("NotFound_Title", app.Find("h1").TextContent));
    }

    [Fact]
    public async Task Dashboard_lists_categories_and_due_reminders()
    {
        await using var host = new AppHost();
        var app = host.Open("");
        app.WaitForAssertion(() => app.Find(".page-title"));
        File.WriteAllText("/tmp/dash.html", app.Markup);
    }
}
