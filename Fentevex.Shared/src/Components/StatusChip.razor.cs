/*
 * Picks the icon shape for a goal's status from its GoalState, so each state can be told apart by
 * shape as well as colour.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Fentevex.Core.Analytics;
using Fentevex.Shared.Localization;
using Fentevex.Shared.Services;

namespace Fentevex.Shared.Components;

/// <summary>
/// Colour and shape rather than colour alone.
/// </summary>
public partial class StatusChip
{
    [Parameter, EditorRequired]
    public GoalState State { get; set; }

    [Inject]
    IStringLocalizer<AppStrings> L { get; set; } = null!;

    /// <summary>
    /// Any other GoalState value falls to the discard arm and gets "minus", so this switch never
    /// throws for an unlisted state.
    /// </summary>
    string IconName => State switch
    {
        GoalState.OnTrack     => "check",
        GoalState.AtRisk      => "alert",
        GoalState.Missed      => "x",
        GoalState.Achieved    => "trophy",
        _                     => "minus",
    };
}
