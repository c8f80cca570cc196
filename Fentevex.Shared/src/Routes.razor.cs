/*
 * Sets up client routing: the Router finds routable components in the assembly that holds
 * MainLayout, shows a matched page inside MainLayout, and shows NotFound when no route matches.
 * After each navigation, FocusOnNavigate moves focus to the first h1, such as the title About
 * renders.
 */
using System.Reflection;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;

using Fentevex.Shared.Layout;
using Fentevex.Shared.Pages;

namespace Fentevex.Shared;

/// <summary>
/// Route table for the app: every page is shown in the main layout, and focus moves
/// to the page heading after each navigation.
/// </summary>
public class Routes : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Router>(0);
        builder.AddComponentParameter(1, "AppAssembly", typeof(MainLayout).Assembly);
        builder.AddComponentParameter(2, "NotFoundPage", typeof(NotFound));
        builder.AddAttribute(3, "Found", (RenderFragment<RouteData>)(routeData => found =>
        {
            found.OpenComponent<RouteView>(4);
            found.AddComponentParameter(5, "RouteData", routeData);
            found.AddComponentParameter(6, "DefaultLayout", typeof(MainLayout));
            found.CloseComponent();
            found.AddMarkupContent(7, "\r\n        ");
            found.OpenComponent<FocusOnNavigate>(8);
            found.AddComponentParameter(9, "RouteData", routeData);
            // A page without an h1 gives this focus move nothing to land on.
            found.AddComponentParameter(10, "Selector", "h1");
            found.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
