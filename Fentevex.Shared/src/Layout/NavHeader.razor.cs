/*
 * Renders the top header and a separate mobile tab bar, both showing their navigation links only
 * to signed-in users. The desktop links sit inside the header, while the About dialog and tab bar
 * are rendered as siblings after it. The `only-desktop` and `only-mobile` classes let styling
 * decide which of the two navigations is visible. Both point at the same relative routes: the
 * dashboard (empty path), categories, achievements, settings and a new entry. One private flag
 * drives the About dialog: the info button sets it, the dialog's close callback clears it, and
 * each render passes it as `IsOpen`.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Fentevex.Shared.Components;
using Fentevex.Shared.Localization;
namespace Fentevex.Shared.Layout;

public class NavHeader : ComponentBase
{
    /// <summary>
    /// Callbacks created with `EventCallback.Factory` against this component re-render it after
    /// they run, so changing this flag is enough to open or close the dialog.
    /// </summary>
    private bool aboutOpen;

    [Inject]
    private IStringLocalizer<AppStrings> L { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "header");
        builder.AddAttribute(1, "class", "app-header");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "app-header__inner");
        builder.OpenElement(4, "a");
        builder.AddAttribute(5, "class", "brand");
        builder.AddAttribute(6, "href");
        builder.OpenComponent<BrandMark>(7);
        builder.AddComponentParameter(8, "Size", "sm");
        builder.CloseComponent();
        builder.AddMarkupContent(9, "\r\n            ");
        // The product name is fixed markup and is not passed through the localizer, unlike every
        // other visible text here.
        builder.AddMarkupContent(10, "<span class=\"brand__name\">FenteVex</span>");
        builder.CloseElement();
        builder.AddMarkupContent(11, "\r\n\r\n        ");
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "app-header__end");
        // Only the `Authorized` fragment is supplied, so signed-out users see just the brand and
        // the About button in the header.
        builder.OpenComponent<AuthorizeView>(14);
        builder.AddAttribute(15, "Authorized", (RenderFragment<AuthenticationState>)((AuthenticationState context) => (RenderTreeBuilder authorized) => {
            authorized.OpenElement(16, "nav");
            authorized.AddAttribute(17, "class", "nav only-desktop");
            authorized.AddAttribute(18, "aria-label", L["Nav_Main"]);
            authorized.OpenComponent<NavLink>(19);
            authorized.AddComponentParameter(20, "class", "nav__link");
            authorized.AddComponentParameter(21, "href", "");
            // With `href` set to the empty path, prefix matching would mark this link active on
            // every route. `NavLinkMatch.All` limits it to the dashboard itself.
            authorized.AddComponentParameter(22, "Match", NavLinkMatch.All);
            authorized.AddAttribute(23, "ChildContent", (RenderFragment)((RenderTreeBuilder link) => {
                link.AddContent(24, L["Nav_Dashboard"]);
            }
            ));
            authorized.CloseComponent();
            authorized.AddMarkupContent(25, "\r\n                        ");
            authorized.OpenComponent<NavLink>(26);
            authorized.AddComponentParameter(27, "class", "nav__link");
            // Hrefs are relative and resolve against the app base, matching the slash-trimmed
            // targets used elsewhere in the app.
            authorized.AddComponentParameter(28, "href", "categories");
            authorized.AddAttribute(29, "ChildContent", (RenderFragment)((RenderTreeBuilder link) => {
                link.AddContent(30, L["Nav_Categories"]);
            }
            ));
            authorized.CloseComponent();
            authorized.AddMarkupContent(31, "\r\n                        ");
            authorized.OpenComponent<NavLink>(32);
            authorized.AddComponentParameter(33, "class", "nav__link");
            authorized.AddComponentParameter(34, "href", "achievements");
            authorized.AddAttribute(35, "ChildContent", (RenderFragment)((RenderTreeBuilder link) => {
                link.AddContent(36, L["Nav_Achievements"]);
            }
            ));
            authorized.CloseComponent();
            authorized.AddMarkupContent(37, "\r\n                        ");
            authorized.OpenComponent<NavLink>(38);
            authorized.AddComponentParameter(39, "class", "nav__link");
            authorized.AddComponentParameter(40, "href", "settings");
            authorized.AddAttribute(41, "ChildContent", (RenderFragment)((RenderTreeBuilder link) => {
                link.AddContent(42, L["Nav_Settings"]);
            }
            ));
            authorized.CloseComponent();
            authorized.AddMarkupContent(43, "\r\n                        ");
            // A plain anchor rather than a `NavLink`, so the desktop new-entry button never gets
            // an active class. The mobile version below is a `NavLink`.
            authorized.OpenElement(44, "a");
            authorized.AddAttribute(45, "class", "btn btn-primary btn-small");
            authorized.AddAttribute(46, "href", "entry/new");
            authorized.OpenComponent<Icon>(47);
            authorized.AddComponentParameter(48, "Name", "plus");
            authorized.AddComponentParameter(49, "Size", 18);
            authorized.CloseComponent();
            authorized.AddMarkupContent(50, "\r\n                            ");
            authorized.AddContent(51, L["Nav_NewEntry"]);
            authorized.CloseElement();
            authorized.CloseElement();
            authorized.AddMarkupContent(52, "\r\n                    ");
            // The sync indicator sits inside the authorized fragment, so it appears only for
            // signed-in users.
            authorized.OpenComponent<SyncIndicator>(53);
            authorized.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(54, "\r\n            ");
        builder.OpenElement(55, "button");
        builder.AddAttribute(56, "type", "button");
        builder.AddAttribute(57, "class", "icon-btn");
        // The click only sets the flag; the re-render after the callback passes `IsOpen` as true
        // to the dialog.
        builder.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, 
       () => aboutOpen = true
        ));
        builder.AddAttribute(59, "aria-label", L["Nav_About"]);
        builder.AddAttribute(60, "title", L["Nav_About"]);
        builder.OpenComponent<Icon>(61);
        builder.AddComponentParameter(62, "Name", "info");
        builder.AddComponentParameter(63, "Size", 22);
        builder.CloseComponent();
        builder.CloseElement();
        // These three calls close the end div, the inner div and the header, so everything below
        // is rendered after the header rather than inside it.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(64, "\r\n\r\n");
        // Rendered for every user, signed in or not, so the About button works on the login screen
        // as well.
        builder.OpenComponent<AboutDialog>(65);
        builder.AddComponentParameter(66, "IsOpen", 
     aboutOpen
        );
        builder.AddComponentParameter(67, "OnClose", 
                                EventCallback.Factory.Create(this, () => aboutOpen = false)
        );
        builder.CloseComponent();
        builder.AddMarkupContent(68, "\r\n\r\n");
        // A second authorization check for the mobile tab bar. It has no `NotAuthorized` content,
        // so signed-out users get no tab bar.
        builder.OpenComponent<AuthorizeView>(69);
        builder.AddAttribute(70, "Authorized", (RenderFragment<AuthenticationState>)((AuthenticationState context) => (RenderTreeBuilder authorized) => {
            authorized.OpenElement(71, "nav");
            authorized.AddAttribute(72, "class", "tabbar only-mobile");
            authorized.AddAttribute(73, "aria-label", L["Nav_Main"]);
            authorized.OpenComponent<NavLink>(74);
            authorized.AddComponentParameter(75, "class", "tabbar__item");
            authorized.AddComponentParameter(76, "href", "");
            // Same reason as the desktop dashboard link: the empty path needs exact matching to
            // avoid matching every page.
            authorized.AddComponentParameter(77, "Match", NavLinkMatch.All);
            authorized.AddAttribute(78, "ChildContent", (RenderFragment)((RenderTreeBuilder link) => {
                link.OpenComponent<Icon>(79);
                link.AddComponentParameter(80, "Name", "dashboard");
                link.AddComponentParameter(81, "Size", 24);
                link.CloseComponent();
                link.AddMarkupContent(82, "\r\n                ");
                link.OpenElement(83, "span");
                link.AddContent(84, L["Nav_Dashboard"]);
                link.CloseElement();
            }
            ));
            authorized.CloseComponent();
            authorized.AddMarkupContent(85, "\r\n            ");
            authorized.OpenComponent<NavLink>(86);
            authorized.AddComponentParameter(87, "class", "tabbar__item");
            authorized.AddComponentParameter(88, "href", "categories");
            authorized.AddAttribute(89, "ChildContent", (RenderFragment)((RenderTreeBuilder link) => {
                link.OpenComponent<Icon>(90);
                link.AddComponentParameter(91, "Name", "list");
                link.AddComponentParameter(92, "Size", 24);
                link.CloseComponent();
                link.AddMarkupContent(93, "\r\n                ");
                link.OpenElement(94, "span");
                link.AddContent(95, L["Nav_Categories"]);
                link.CloseElement();
            }
            ));
            authorized.CloseComponent();
            authorized.AddMarkupContent(96, "\r\n            ");
            authorized.OpenComponent<NavLink>(97);
            // The center action has only an icon and no text span, so `aria-label` and `title`
            // carry its localized name.
            authorized.AddComponentParameter(98, "class", "tabbar__fab");
            authorized.AddComponentParameter(99, "href", "entry/new");
            authorized.AddComponentParameter(100, "aria-label", L["Nav_NewEntry"]);
            authorized.AddComponentParameter(101, "title", L["Nav_NewEntry"]);
            authorized.AddAttribute(102, "ChildContent", (RenderFragment)((RenderTreeBuilder link) => {
                link.OpenComponent<Icon>(103);
                link.AddComponentParameter(104, "Name", "plus");
                link.AddComponentParameter(105, "Size", 26);
                // Passed as a string, while `Size` is passed as a number, so the two parameters
                // take different types.
                link.AddComponentParameter(106, "StrokeWidth", "2");
                link.CloseComponent();
            }
            ));
            authorized.CloseComponent();
            authorized.AddMarkupContent(107, "\r\n            ");
            authorized.OpenComponent<NavLink>(108);
            authorized.AddComponentParameter(109, "class", "tabbar__item");
            authorized.AddComponentParameter(110, "href", "achievements");
            authorized.AddAttribute(111, "ChildContent", (RenderFragment)((RenderTreeBuilder link) => {
                link.OpenComponent<Icon>(112);
                link.AddComponentParameter(113, "Name", "trophy");
                link.AddComponentParameter(114, "Size", 24);
                link.CloseComponent();
                link.AddMarkupContent(115, "\r\n                ");
                link.OpenElement(116, "span");
                link.AddContent(117, L["Nav_Achievements"]);
                link.CloseElement();
            }
            ));
            authorized.CloseComponent();
            authorized.AddMarkupContent(118, "\r\n            ");
            authorized.OpenComponent<NavLink>(119);
            authorized.AddComponentParameter(120, "class", "tabbar__item");
            authorized.AddComponentParameter(121, "href", "settings");
            authorized.AddAttribute(122, "ChildContent", (RenderFragment)((RenderTreeBuilder link) => {
                link.OpenComponent<Icon>(123);
                link.AddComponentParameter(124, "Name", "settings");
                link.AddComponentParameter(125, "Size", 24);
                link.CloseComponent();
                link.AddMarkupContent(126, "\r\n                ");
                link.OpenElement(127, "span");
                link.AddContent(128, L["Nav_Settings"]);
                link.CloseElement();
            }
            ));
            authorized.CloseComponent();
            authorized.CloseElement();
        }));
        builder.CloseComponent();
    }
}
