/*
 * Draws a horizontal progress bar for one goal status with an optional legend of its numbers. The
 * bar has a filled part for the actual value, an extra projected part when the forecast exceeds
 * it, and a tick marking the target. All three positions are shares of one common scale computed
 * from the status. They are clamped to the range 0–100% and written as invariant-culture
 * percentages into inline styles. The whole bar is exposed to assistive technology as one image
 * labelled with the goal state and actual versus target.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Fentevex.Core.Analytics;
using Fentevex.Shared.Localization;
using Fentevex.Shared.Services;

namespace Fentevex.Shared.Components;

/// <summary>
/// The three-part goal bar: actual / projected / target.
///
/// The scale spans 110% of the target or of the largest of the three values, so
/// the target tick always sits short of the right edge.
/// </summary>
public class GoalBar : ComponentBase
{
    [Inject] private IStringLocalizer<AppStrings> L { get; set; } = default!;

    [Parameter, EditorRequired] public GoalStatus Status { get; set; } = default!;

    /// <summary>The numbers under the bar; a dashboard tile omits them.</summary>
    [Parameter] public bool ShowLegend { get; set; } = true;

    private decimal Scale
    {
        get
        {
            // Missing actual or projected values count as zero here, so only present values can
            // widen the scale.
            var max = Math.Max(Status.Goal.Target, Math.Max(Status.Actual ?? 0, Status.Projected ?? 0));
            // Example: target 200, actual 150 and projected 260 give max 260 and scale 286, so
            // actual is 52.45%, projected 90.91% and target 69.93% of the track.
            var scale = max * 1.1m;
            // When every value is zero or negative the scale falls back to 1, avoiding a division
            // by zero in Share; all shares then clamp to 0.
            return scale > 0 ? scale : 1m;
        }
    }

    private double ActualShare => Share(Status.Actual);
    private double ProjectedShare => Share(Status.Projected);
    private double TargetShare => Share(Status.Goal.Target);

    /// <summary>
    /// A null value yields zero width; values below zero or above the scale are clamped, so no part
    /// can extend outside the track.
    /// </summary>
    private double Share(decimal? value) =>
        value is { } v ? Math.Clamp((double)(v / Scale), 0d, 1d) : 0d;

    /// <summary>
    /// Invariant culture keeps the decimal separator a period in CSS whatever the UI culture; the
    /// 0.## format drops trailing zeros, so 0.5 becomes 50%.
    /// </summary>
    private static string Css(double share) =>
        (share * 100).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "%";

    private string AriaLabel =>
        $"{Display.StateText(L, Status.State)}: "
        + $"{Display.Value(Status.Field, Status.Actual)} / {Display.Value(Status.Field, Status.Goal.Target)}";

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "goal-bar " + Display.StateClass(Status.State));
        builder.AddAttribute(2, "role", "img");
        builder.AddAttribute(3, "aria-label", AriaLabel);

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "goal-bar__track");
        // The projected part is emitted only when it reaches past the actual part, and it comes
        // before the actual part in the track.
        if (ProjectedShare > ActualShare)
        {
            builder.OpenElement(6, "span");
            builder.AddAttribute(7, "class", "goal-bar__projected");
            builder.AddAttribute(8, "style", "width: " + Css(ProjectedShare));
            builder.CloseElement();
        }

        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "goal-bar__actual");
        builder.AddAttribute(11, "style", "width: " + Css(ActualShare));
        builder.CloseElement();

        // The target is a marker placed with left rather than sized with a width.
        builder.OpenElement(12, "span");
        builder.AddAttribute(13, "class", "goal-bar__target");
        builder.AddAttribute(14, "style", "left: " + Css(TargetShare));
        builder.CloseElement();
        builder.CloseElement();

        // When off, the bar and its aria-label still carry the values.
        if (ShowLegend)
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "goal-bar__legend");

            builder.OpenElement(17, "span");
            builder.AddContent(18, L["Goal_SoFar"].Value);
            builder.AddContent(19, " ");
            builder.OpenElement(20, "strong");
            builder.AddContent(21, Display.Value(Status.Field, Status.Actual));
            builder.CloseElement();
            builder.CloseElement();

            // The forecast entry appears only when a projection exists; its sequence numbers stay
            // fixed whether or not it renders, so the diff keeps the target entry aligned.
            if (Status.Projected is { } projected)
            {
                builder.OpenElement(22, "span");
                builder.AddContent(23, L["Goal_Forecast"].Value);
                builder.AddContent(24, " ");
                builder.OpenElement(25, "strong");
                builder.AddContent(26, Display.Value(Status.Field, projected));
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(27, "span");
            builder.AddContent(28, L["Goal_Target"].Value);
            builder.AddContent(29, " ");
            builder.OpenElement(30, "strong");
            builder.AddContent(31, Display.Value(Status.Field, Status.Goal.Target));
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
