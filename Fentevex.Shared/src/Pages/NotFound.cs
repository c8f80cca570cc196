/*
 * Renders the not-found page by hand through the render tree: it sets the document title through
 * PageTitle, then builds a card holding a heading, an explanatory paragraph and a link button,
 * with every visible text taken from the injected localizer under the NotFound_ keys.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

using Fentevex.Shared.Components;
using Fentevex.Shared.Localization;

namespace Fentevex.Shared.Pages;

/// <summary>The page the router shows for an address no page claims: a heading and a way home.</summary>
[Route("/not-found")]
public class NotFound : ComponentBase
{
    [Inject]
    private IStringLocalizer<AppStrings> L { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // The tab title is the localized heading followed by " · FenteVex".
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, L["NotFound_Title"].Value + " · FenteVex")));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "card empty-state");
        builder.OpenElement(5, "h1");
        builder.AddAttribute(6, "class", "page-title");
        builder.AddContent(7, L["NotFound_Title"].Value);
        builder.CloseElement();
        builder.OpenElement(8, "p");
        builder.AddAttribute(9, "class", "empty-state__text");
        builder.AddContent(10, L["NotFound_Text"].Value);
        builder.CloseElement();
        builder.OpenElement(11, "a");
        builder.AddAttribute(12, "class", "btn btn-primary");
        // An empty href resolves to the document's base address.
        builder.AddAttribute(13, "href", "");
        // The icon renders with aria-hidden, so the link's accessible name is the localized text
        // alone.
        builder.OpenComponent<Icon>(14);
        builder.AddComponentParameter(15, "Name", "dashboard");
        builder.AddComponentParameter(16, "Size", 18);
        builder.CloseComponent();
        builder.AddContent(17, L["NotFound_Home"].Value);
        builder.CloseElement();
        builder.CloseElement();
    }
}
