using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Fentevex.Shared.Components;
using Fentevex.Shared.Localization;
namespace Fentevex.Shared.Layout;

/// <summary>
/// Header with the brand link, desktop navigation, the about button and the mobile tab bar. Both
/// navigation blocks sit inside AuthorizeView, so signed-out users see only the brand and the about
/// button.
/// </summary>
public class NavHeader : ComponentBase
{
    /// <summary>
    /// Whether the about dialog is shown. It is set by the header button and cleared by the
    /// dialog's OnClose callback.
    /// </summary>
    private bool aboutOpen;

    [Inject]
    private IStringLocalizer<AppStrings> L { get; set; } = null!;

    /// <summary>
    /// Sequence numbers must stay unique and fixed within this method, because the renderer diffs
    /// frames by sequence. Renumbering them reorders how elements are matched between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "header");
        __builder.AddAttribute(1, "class", "app-header");
        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "app-header__inner");
        __builder.OpenElement(4, "a");
        __builder.AddAttribute(5, "class", "brand");
        // A valueless href attribute is rendered as href="", so the brand link resolves to the
        // base URI.
        __builder.AddAttribute(6, "href");
        __builder.OpenComponent<BrandMark>(7);
        __builder.AddComponentParameter(8, "Size", "sm");
        __builder.CloseComponent();
        __builder.AddMarkupContent(9, "\r\n            ");
        __builder.AddMarkupContent(10, "<span class=\"brand__name\">FenteVex</span>");
        __builder.CloseElement();
        __builder.AddMarkupContent(11, "\r\n\r\n        ");
        __builder.OpenElement(12, "div");
        __builder.AddAttribute(13, "class", "app-header__end");
        __builder.OpenComponent<AuthorizeView>(14);
        // Desktop links: only-desktop hides this nav on small screens, where the tab bar below
        // takes over.
        __builder.AddAttribute(15, "Authorized", (RenderFragment<AuthenticationState>)((AuthenticationState context) => (RenderTreeBuilder __builder2) => {
            __builder2.OpenElement(16, "nav");
            __builder2.AddAttribute(17, "class", "nav only-desktop");
            __builder2.AddAttribute(18, "aria-label", L["Nav_Main"]);
            __builder2.OpenComponent<NavLink>(19);
            __builder2.AddComponentParameter(20, "class", "nav__link");
            __builder2.AddComponentParameter(21, "href", "");
            // NavLinkMatch.All keeps the dashboard link from being marked active on every page,
            // since the empty href is a prefix of all routes.
            __builder2.AddComponentParameter(22, "Match", NavLinkMatch.All);
            __builder2.AddAttribute(23, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder3) => {
                __builder3.AddContent(24, L["Nav_Dashboard"]);
            }
            ));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(25, "\r\n                        ");
            // The remaining links use the default prefix match, so a nested route such as
            // categories/x still highlights Categories.
            __builder2.OpenComponent<NavLink>(26);
            __builder2.AddComponentParameter(27, "class", "nav__link");
            __builder2.AddComponentParameter(28, "href", "categories");
            __builder2.AddAttribute(29, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder3) => {
                __builder3.AddContent(30, L["Nav_Categories"]);
            }
            ));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(31, "\r\n                        ");
            __builder2.OpenComponent<NavLink>(32);
            __builder2.AddComponentParameter(33, "class", "nav__link");
            __builder2.AddComponentParameter(34, "href", "achievements");
            __builder2.AddAttribute(35, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder3) => {
                __builder3.AddContent(36, L["Nav_Achievements"]);
            }
            ));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(37, "\r\n                        ");
            __builder2.OpenComponent<NavLink>(38);
            __builder2.AddComponentParameter(39, "class", "nav__link");
            __builder2.AddComponentParameter(40, "href", "settings");
            __builder2.AddAttribute(41, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder3) => {
                __builder3.AddContent(42, L["Nav_Settings"]);
            }
            ));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(43, "\r\n                        ");
            // A plain anchor rather than a NavLink, so the new-entry button never gets the active
            // class.
            __builder2.OpenElement(44, "a");
            __builder2.AddAttribute(45, "class", "btn btn-primary btn-small");
            __builder2.AddAttribute(46, "href", "entry/new");
            __builder2.OpenComponent<Icon>(47);
            __builder2.AddComponentParameter(48, "Name", "plus");
            __builder2.AddComponentParameter(49, "Size", 18);
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(50, "\r\n                            ");
            __builder2.AddContent(51, L["Nav_NewEntry"]);
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(52, "\r\n                    ");
            // The sync indicator sits outside the nav element but inside the Authorized fragment,
            // so it is shown only to signed-in users.
            __builder2.OpenComponent<SyncIndicator>(53);
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(54, "\r\n            ");
        // The about button sits outside AuthorizeView, so it stays reachable from the login
        // screen.
        __builder.OpenElement(55, "button");
        __builder.AddAttribute(56, "type", "button");
        __builder.AddAttribute(57, "class", "icon-btn");
        // The lambda only sets the field. EventCallback created with this as receiver re-renders
        // the component after the click, which opens the dialog.
        __builder.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, 
       () => aboutOpen = true
        ));
        // The icon has no visible text, so aria-label and title carry its name for screen readers
        // and hover.
        __builder.AddAttribute(59, "aria-label", L["Nav_About"]);
        __builder.AddAttribute(60, "title", L["Nav_About"]);
        __builder.OpenComponent<Icon>(61);
        __builder.AddComponentParameter(62, "Name", "info");
        __builder.AddComponentParameter(63, "Size", 22);
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(64, "\r\n\r\n");
        // The dialog is rendered on every pass and toggled through IsOpen rather than added and
        // removed. The parent's field is the single source of open state.
        __builder.OpenComponent<AboutDialog>(65);
        __builder.AddComponentParameter(66, "IsOpen", 
     aboutOpen
        );
        __builder.AddComponentParameter(67, "OnClose", 
                                EventCallback.Factory.Create(this, () => aboutOpen = false)
        );
        __builder.CloseComponent();
        __builder.AddMarkupContent(68, "\r\n\r\n");
        // Mobile tab bar: a second AuthorizeView with the same links plus an icon each, hidden on
        // desktop by only-mobile.
        __builder.OpenComponent<AuthorizeView>(69);
        __builder.AddAttribute(70, "Authorized", (RenderFragment<AuthenticationState>)((AuthenticationState context) => (RenderTreeBuilder __builder2) => {
            __builder2.OpenElement(71, "nav");
            __builder2.AddAttribute(72, "class", "tabbar only-mobile");
            __builder2.AddAttribute(73, "aria-label", L["Nav_Main"]);
            __builder2.OpenComponent<NavLink>(74);
            __builder2.AddComponentParameter(75, "class", "tabbar__item");
            __builder2.AddComponentParameter(76, "href", "");
            __builder2.AddComponentParameter(77, "Match", NavLinkMatch.All);
            __builder2.AddAttribute(78, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder3) => {
                __builder3.OpenComponent<Icon>(79);
                __builder3.AddComponentParameter(80, "Name", "dashboard");
                __builder3.AddComponentParameter(81, "Size", 24);
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(82, "\r\n                ");
                __builder3.OpenElement(83, "span");
                __builder3.AddContent(84, L["Nav_Dashboard"]);
                __builder3.CloseElement();
            }
            ));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(85, "\r\n            ");
            __builder2.OpenComponent<NavLink>(86);
            __builder2.AddComponentParameter(87, "class", "tabbar__item");
            __builder2.AddComponentParameter(88, "href", "categories");
            __builder2.AddAttribute(89, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder3) => {
                __builder3.OpenComponent<Icon>(90);
                __builder3.AddComponentParameter(91, "Name", "list");
                __builder3.AddComponentParameter(92, "Size", 24);
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(93, "\r\n                ");
                __builder3.OpenElement(94, "span");
                __builder3.AddContent(95, L["Nav_Categories"]);
                __builder3.CloseElement();
            }
            ));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(96, "\r\n            ");
            // The centre button has only an icon, so its name comes from aria-label and title.
            // These are passed as component parameters, which NavLink forwards as attributes.
            __builder2.OpenComponent<NavLink>(97);
            __builder2.AddComponentParameter(98, "class", "tabbar__fab");
            __builder2.AddComponentParameter(99, "href", "entry/new");
            __builder2.AddComponentParameter(100, "aria-label", L["Nav_NewEntry"]);
            __builder2.AddComponentParameter(101, "title", L["Nav_NewEntry"]);
            __builder2.AddAttribute(102, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder3) => {
                __builder3.OpenComponent<Icon>(103);
                __builder3.AddComponentParameter(104, "Name", "plus");
                __builder3.AddComponentParameter(105, "Size", 26);
                __builder3.AddComponentParameter(106, "StrokeWidth", "2");
                __builder3.CloseComponent();
            }
            ));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(107, "\r\n            ");
            __builder2.OpenComponent<NavLink>(108);
            __builder2.AddComponentParameter(109, "class", "tabbar__item");
            __builder2.AddComponentParameter(110, "href", "achievements");
            __builder2.AddAttribute(111, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder3) => {
                __builder3.OpenComponent<Icon>(112);
                __builder3.AddComponentParameter(113, "Name", "trophy");
                __builder3.AddComponentParameter(114, "Size", 24);
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(115, "\r\n                ");
                __builder3.OpenElement(116, "span");
                __builder3.AddContent(117, L["Nav_Achievements"]);
                __builder3.CloseElement();
            }
            ));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(118, "\r\n            ");
            __builder2.OpenComponent<NavLink>(119);
            __builder2.AddComponentParameter(120, "class", "tabbar__item");
            __builder2.AddComponentParameter(121, "href", "settings");
            __builder2.AddAttribute(122, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder3) => {
                __builder3.OpenComponent<Icon>(123);
                __builder3.AddComponentParameter(124, "Name", "settings");
                __builder3.AddComponentParameter(125, "Size", 24);
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(126, "\r\n                ");
                __builder3.OpenElement(127, "span");
                __builder3.AddContent(128, L["Nav_Settings"]);
                __builder3.CloseElement();
            }
            ));
            __builder2.CloseComponent();
            __builder2.CloseElement();
        }));
        __builder.CloseComponent();
    }
}
