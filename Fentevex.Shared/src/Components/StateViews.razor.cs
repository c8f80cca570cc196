using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Fentevex.Shared.Localization;

namespace Fentevex.Shared.Components;

/// <summary>
/// The loading state and the error state, shared by every screen that has
/// nothing to show yet.
/// </summary>
public partial class StateViews
{
    /// <summary>loading or error; anything else renders nothing.</summary>
    [Parameter, EditorRequired]
    public string Kind { get; set; } = "loading";

    /// <summary>Falls back to the generic error text for the <c>error</c> kind.</summary>
    [Parameter]
    public string? Message { get; set; }

    /// <summary>
    /// The retry button appears only when a handler is attached.
    /// </summary>
    [Parameter]
    public EventCallback OnRetry { get; set; }

    [Inject]
    IStringLocalizer<AppStrings> L { get; set; } = null!;
}
