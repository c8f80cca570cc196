using Fentevex.Core.Contracts;
using Fentevex.Shared.Localization;
using Fentevex.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace Fentevex.Shared.Components;

/// <summary>
/// Where the on/off switch for reminders lives. Switching it on is the only
/// time the browser is allowed to ask for notification permission.
/// </summary>
public partial class PushSetup
{
    [Inject]
    IStringLocalizer<AppStrings> L { get; set; } = null!;

    [Inject]
    FentevexApiClient Api { get; set; } = null!;

    [Inject]
    IPushService Push { get; set; } = null!;

    [Parameter]
    public bool ShowTest { get; set; }

    /// <summary>
    /// Null until the first state query returns, and the markup renders nothing until then.
    /// </summary>
    PushState? state;
    string? problem;
    ElementReference enableButton;
    bool bound;
    bool busy, testing;
    string? testMessage;

    protected override async Task OnInitializedAsync()
        => state = await Push.GetStateAsync();

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The native button exists only after render, so binding waits for OnAfterRenderAsync; the
        // flag stops a second bind on every later render.
        if (state == PushState.Available && Push.NeedsNativeButton && !bound)
        {
            bound = true;
            await Push.BindEnableButtonAsync(enableButton, OnChanged);
        }
    }

    /// <summary>
    /// Reports the outcome of the native button's permission request. The
    /// button is bound again after the next render if it is still shown.
    /// </summary>
    Task OnChanged(PushState newState, string? newProblem) => InvokeAsync(() =>
    {
        state = newState;
        problem = newProblem;
        // Cleared so the next render binds the button again if the state is still Available.
        bound = false;
        StateHasChanged();
    });

    async Task EnableAsync()
    {
        busy = true;
        try { state = await Push.EnableAsync(); }
        finally { busy = false; }
    }

    async Task SendTestAsync()
    {
        testing = true;
        try
        {
            var result = await Api.SendTestPushAsync();
            testMessage = L["Push_TestResult", result.Delivered, result.Devices].Value;
        }
        catch (Exception e) when (e is ApiException or HttpRequestException)
        {
            testMessage = L["Common_Error"].Value;
        }
        finally { testing = false; }
    }
}
