/*
 * Holds back its child content until `DataStore` reports it has loaded. On initialization it
 * subscribes to `Store.Changed`, reads the demo flag from the account state, and then starts the
 * session. It re-renders on each store change, so the loading view is replaced by the banner and
 * page once loading finishes. The banner's button signs out through the session.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Fentevex.Shared.Components;
using Fentevex.Shared.Localization;
using Fentevex.Shared.Services;
namespace Fentevex.Shared.Layout;

/// <summary>
/// Shows a page once the data store has loaded, with a demo banner while the
/// demo account is in use.
/// </summary>
public class SessionGate : ComponentBase, IDisposable
{
    private bool isDemo;
    /// <summary>
    /// Set when ending the demo starts and never cleared in this component, so the button stays
    /// disabled and a second click cannot start another sign-out.
    /// </summary>
    private bool ending;

    [Parameter] public RenderFragment? ChildContent { get; set; }

    [Inject] private IStringLocalizer<AppStrings> L { get; set; } = default!;

    [Inject] private IAccountService Accounts { get; set; } = default!;

    [Inject] private DataStore Store { get; set; } = default!;

    [Inject] private FentevexSession Session { get; set; } = default!;

    protected override async Task OnInitializedAsync()
    {
        // The subscription comes before the awaits, so store changes during session start still
        // trigger a re-render.
        Store.Changed += OnChanged;

        var state = await Accounts.GetStateAsync();
        isDemo = state.IsDemo;

        await Session.StartAsync();
    }

    private async Task EndDemoAsync()
    {
        ending = true;
        await Session.SignOutAsync();
    }

    /// <summary>
    /// `InvokeAsync` moves the re-render onto the renderer's dispatcher, because the event may be
    /// raised from elsewhere. The returned task is not awaited.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    public void Dispose() => Store.Changed -= OnChanged;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!Store.IsLoaded)
        {
            // While the store is not loaded, only the loading view renders: no banner and no child
            // content.
            builder.OpenComponent<StateViews>(20);
            builder.AddComponentParameter(21, "Kind", "loading");
            builder.CloseComponent();
            return;
        }

        if (isDemo)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "demo-banner");
            builder.AddAttribute(2, "role", "note");
            builder.OpenComponent<Icon>(3);
            builder.AddComponentParameter(4, "Name", "sparkles");
            builder.AddComponentParameter(5, "Size", 20);
            builder.CloseComponent();
            builder.AddMarkupContent(6, "\r\n            ");
            builder.OpenElement(7, "span");
            builder.OpenElement(8, "strong");
            builder.AddContent(9, L["Demo_BannerTitle"]);
            builder.CloseElement();
            builder.AddContent(10, " ");
            builder.AddContent(11, L["Demo_BannerText"]);
            builder.CloseElement();
            builder.AddMarkupContent(12, "\r\n            ");
            builder.OpenElement(13, "button");
            builder.AddAttribute(14, "type", "button");
            builder.AddAttribute(15, "class", "btn btn-secondary btn-small");
            builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, EndDemoAsync));
            builder.AddAttribute(17, "disabled", ending);
            builder.AddContent(18, L["Demo_End"]);
            builder.CloseElement();
            builder.CloseElement();
        }

        // The page follows the banner in both the demo and normal cases.
        builder.AddContent(19, ChildContent);
    }
}
