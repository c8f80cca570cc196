/*
 * Renders a modal confirmation prompt and reports the user's choice through OnConfirm or OnCancel.
 * The prompt is a backdrop wrapping a dialog box with a title, text, optional extra content and
 * two buttons. Nothing is rendered while IsOpen is false. Each parameter update while open marks
 * the cancel button for focus, and the focus call waits until after render because the element
 * reference is only captured during rendering. While Busy, both buttons are disabled and every
 * cancel path is ignored: backdrop click, Escape and the cancel button.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Fentevex.Shared.Components;

/// <summary>
/// A modal confirmation dialog used before destructive actions.
/// </summary>
public class ConfirmDialog : ComponentBase
{
    /// <summary>
    /// Filled by the element reference capture in BuildRenderTree; it holds no usable element until
    /// the dialog has rendered while open.
    /// </summary>
    private ElementReference cancelButton;
    /// <summary>
    /// Set on each parameter update and consumed by the next render, so focus is requested once per
    /// update rather than on every re-render.
    /// </summary>
    private bool focusPending;

    [Parameter] public bool IsOpen { get; set; }
    [Parameter] [EditorRequired] public string Title { get; set; } = string.Empty;
    [Parameter] [EditorRequired] public string Text { get; set; } = string.Empty;
    [Parameter] [EditorRequired] public string ConfirmLabel { get; set; } = string.Empty;
    [Parameter] [EditorRequired] public string CancelLabel { get; set; } = string.Empty;
    [Parameter] public bool Destructive { get; set; } = true;
    [Parameter] public bool Busy { get; set; }
    [Parameter] public EventCallback OnConfirm { get; set; }
    [Parameter] public EventCallback OnCancel { get; set; }

    /// <summary>Extra detail between the text and the actions (e.g. the impact values of a deletion).</summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <inheritdoc />
    protected override void OnParametersSet()
    {
        // Any parameter update while open re-arms the focus, not only the change from closed to
        // open; when closed the flag is cleared so no stale request fires later.
        focusPending = IsOpen;
    }

    /// <inheritdoc />
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (focusPending)
        {
            // Cleared before awaiting, so a render that completes during the focus call sees false
            // and does not focus again.
            focusPending = false;
            await cancelButton.FocusAsync();
        }
    }

    /// <summary>
    /// Has no Busy check of its own; only the disabled attribute on the confirm button blocks it
    /// while Busy.
    /// </summary>
    private Task Confirm() => OnConfirm.InvokeAsync();

    /// <summary>
    /// Busy suppresses cancel from every source, including the backdrop and Escape, which the
    /// disabled attribute on the cancel button alone would not block.
    /// </summary>
    private Task Cancel() => Busy ? Task.CompletedTask : OnCancel.InvokeAsync();

    private Task OnKeyDown(KeyboardEventArgs e) =>
        e.Key == "Escape" ? Cancel() : Task.CompletedTask;

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Returning before any element leaves the render tree empty, which removes the whole
        // dialog from the page.
        if (!IsOpen)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dialog-backdrop");
        // Clicking the backdrop outside the dialog box counts as cancel.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "dialog");
        builder.AddAttribute(5, "role", "alertdialog");
        builder.AddAttribute(6, "aria-modal", "true");
        builder.AddAttribute(7, "aria-labelledby", "dialog-title");
        builder.AddAttribute(8, "aria-describedby", "dialog-text");
        // Stops clicks inside the box from bubbling to the backdrop, which would otherwise cancel
        // on every inner click.
        builder.AddEventStopPropagationAttribute(9, "onclick", true);
        // Escape is handled on the dialog element, so it only acts while focus is inside the
        // dialog, which the focus on the cancel button provides.
        builder.AddAttribute(10, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));

        builder.OpenElement(11, "h2");
        builder.AddAttribute(12, "id", "dialog-title");
        builder.AddAttribute(13, "class", "dialog__title");
        builder.AddContent(14, Title);
        builder.CloseElement();

        builder.OpenElement(15, "p");
        builder.AddAttribute(16, "id", "dialog-text");
        builder.AddAttribute(17, "class", "dialog__text");
        builder.AddContent(18, Text);
        builder.CloseElement();

        builder.AddContent(19, ChildContent);

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "dialog__actions");

        builder.OpenElement(22, "button");
        builder.AddAttribute(23, "type", "button");
        builder.AddAttribute(24, "class", "btn btn-secondary");
        builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddAttribute(26, "disabled", Busy);
        // Captures this button for the focus call in OnAfterRenderAsync.
        builder.AddElementReferenceCapture(27, value => cancelButton = value);
        builder.AddContent(28, CancelLabel);
        builder.CloseElement();

        builder.OpenElement(29, "button");
        builder.AddAttribute(30, "type", "button");
        // Destructive, the default, styles the confirm button as danger; otherwise it is styled as
        // primary.
        builder.AddAttribute(31, "class", "btn " + (Destructive ? "btn-danger" : "btn-primary"));
        builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Confirm));
        builder.AddAttribute(33, "disabled", Busy);
        builder.AddContent(34, ConfirmLabel);
        builder.CloseElement();

        // Closes, in order, the actions row, the dialog box and the backdrop.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
