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
    /// Set once sign-out starts and never reset here. It disables the end-demo button so a second
    /// click cannot start another sign-out.
    /// </summary>
    private bool ending;

    [Parameter] public RenderFragment? ChildContent { get; set; }

    [Inject] private IStringLocalizer<AppStrings> L { get; set; } = default!;

    [Inject] private IAccountService Accounts { get; set; } = default!;

    [Inject] private DataStore Store { get; set; } = default!;

    [Inject] private FentevexSession Session { get; set; } = default!;

    protected override async Task OnInitializedAsync()
    {
        // The subscription comes before the awaits, so a load finishing while they run still
        // triggers a re-render. Dispose removes it.
        Store.Changed += OnChanged;

        var state = await Accounts.GetStateAsync();
        isDemo = state.IsDemo;

        // Starts loading the data store. Until it loads, the render shows only the loading view.
        await Session.StartAsync();
    }

    private async Task EndDemoAsync()
    {
        ending = true;
        await Session.SignOutAsync();
    }

    /// <summary>
    /// Store events may arrive off the renderer's dispatcher, so StateHasChanged is marshalled
    /// through InvokeAsync.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    public void Dispose() => Store.Changed -= OnChanged;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Nothing from ChildContent is built until the store has loaded, so pages can assume the
        // data is there.
        if (!Store.IsLoaded)
        {
            // Sequence numbers 20 and 21 lie outside the range used below. This keeps the loading
            // branch distinct when the renderer diffs against the loaded branch.
            __builder.OpenComponent<StateViews>(20);
            __builder.AddComponentParameter(21, "Kind", "loading");
            __builder.CloseComponent();
            return;
        }

        if (isDemo)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "demo-banner");
            __builder.AddAttribute(2, "role", "note");
            __builder.OpenComponent<Icon>(3);
            __builder.AddComponentParameter(4, "Name", "sparkles");
            __builder.AddComponentParameter(5, "Size", 20);
            __builder.CloseComponent();
            __builder.AddMarkupContent(6, "\r\n            ");
            __builder.OpenElement(7, "span");
            __builder.OpenElement(8, "strong");
            __builder.AddContent(9, L["Demo_BannerTitle"]);
            __builder.CloseElement();
            __builder.AddContent(10, " ");
            __builder.AddContent(11, L["Demo_BannerText"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(12, "\r\n            ");
            __builder.OpenElement(13, "button");
            __builder.AddAttribute(14, "type", "button");
            __builder.AddAttribute(15, "class", "btn btn-secondary btn-small");
            __builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, EndDemoAsync));
            __builder.AddAttribute(17, "disabled", ending);
            __builder.AddContent(18, L["Demo_End"]);
            __builder.CloseElement();
            __builder.CloseElement();
        }

        __builder.AddContent(19, ChildContent);
    }
}
