/*
 * Renders the /about page directly through a RenderTreeBuilder: a document title, a header with
 * the version from UpdateMonitor.Current, a card listing the Features table, and a feedback
 * section. The feedback section is driven by the private fields. The form binds message, kind and
 * mayContact, and its submit runs SendAsync. SendAsync sets sending, sent and error, and the next
 * render reads them to disable the button, swap the form for a thank-you notice, or show an alert.
 * All visible text except the brand markup is looked up by key in the injected localizer.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

using Fentevex.Core.Contracts;
using Fentevex.Shared.Components;
using Fentevex.Shared.Localization;
using Fentevex.Shared.Services;

namespace Fentevex.Shared.Pages;

/// <summary>"About the app" page. It shows the version, a short presentation and a
/// feedback form that sends the message to the backend. The form is kept here
/// instead of in its own component because it is a small form that only this page
/// uses.</summary>
[Route("/about")]
public class About : ComponentBase
{
    /// <summary>
    /// Icon name and localizer key for each feature row. The render loop shows them in this order,
    /// so adding a pair adds a list item with no other change.
    /// </summary>
    private static readonly (string Icon, string Key)[] Features =
    {
        ("gauge", "Login_Feature_Measure"),
        ("chart-column", "Login_Feature_Charts"),
        ("target", "Login_Feature_Goals"),
        ("refresh", "Login_Feature_Sync"),
    };

    /// <summary>
    /// Text bound to the textarea. It is only trimmed when sent, and is cleared again when the user
    /// asks to write another message.
    /// </summary>
    private string message = string.Empty;
    /// <summary>
    /// Chosen radio option. It starts at the enum's default value and is kept after a send, so a
    /// second message reuses the last kind.
    /// </summary>
    private FeedbackKind kind;
    private bool mayContact;
    /// <summary>
    /// True while the request is awaited. The submit button is disabled from it, so a second click
    /// cannot start another send.
    /// </summary>
    private bool sending;
    /// <summary>
    /// Once true, the feedback section renders the thank-you notice instead of the form.
    /// </summary>
    private bool sent;
    /// <summary>
    /// Localized validation or failure text. When it is non-null, the form shows it as an alert and
    /// marks the textarea invalid.
    /// </summary>
    private string? error;

    [Inject]
    private IStringLocalizer<AppStrings> L { get; set; } = default!;

    [Inject]
    private IPlatformInfo PlatformInfo { get; set; } = default!;

    [Inject]
    private FentevexApiClient Api { get; set; } = default!;

    /// <summary>
    /// Submit handler for the form. Because it runs through an EventCallback, Blazor re-renders
    /// when the await yields and again when it ends, which is how the disabled button and then the
    /// notice or error appear.
    /// </summary>
    private async Task SendAsync()
    {
        // Clears the text of an earlier attempt so only the current result is shown.
        error = null;
        // With novalidate on the form, this is the only empty check: empty or whitespace-only text
        // such as "   " is refused without calling the API.
        if (string.IsNullOrWhiteSpace(message))
        {
            error = L["Validation_required"];
            return;
        }

        sending = true;
        try
        {
            // The version string, platform name and contact consent go with the trimmed text, so "
            // Hi " is sent as "Hi".
            await Api.SendFeedbackAsync(new FeedbackRequest(
                kind, message.Trim(), UpdateMonitor.Current.ToString(), PlatformInfo.Name, mayContact));
            // Only reached when the call returns without throwing.
            sent = true;
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException)
        {
            // Only API and HTTP failures become a message here; any other exception propagates. On
            // these failures sent stays false and the typed text stays in place, so the user can
            // retry.
            error = L["Feedback_Failed"];
        }
        finally
        {
            // Runs on success and failure alike, so the button is enabled again either way.
            sending = false;
        }
    }

    /// <summary>
    /// Sequence numbers are fixed literals tied to each source position, including inside loops and
    /// branches, because Blazor's diff matches frames by them. Renumbering them, or reusing one for
    /// a different frame, breaks updates.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // PageTitle sets the document title to the localized title followed by the app name.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, L["About_Title"].Value);
            title.AddMarkupContent(3, " · FenteVex");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\r\n\r\n");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "form-page");

        // Page header with title and version.
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "page-header");
        builder.OpenElement(9, "div");
        builder.OpenElement(10, "h1");
        builder.AddAttribute(11, "class", "page-title");
        builder.AddContent(12, L["About_Title"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(13, "\r\n            ");
        builder.OpenElement(14, "p");
        builder.AddAttribute(15, "class", "page-subtitle");
        // About_Version is a format string filled with the version number and build of the running
        // app.
        builder.AddContent(16, L["About_Version", UpdateMonitor.Current.Number, UpdateMonitor.Current.Build].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(17, "\r\n\r\n    ");

        // Presentation of the app and its features.
        builder.OpenElement(18, "section");
        builder.AddAttribute(19, "class", "card form-card about-page");
        // Points at the h2 id written in the markup below, so the two strings must stay equal.
        builder.AddAttribute(20, "aria-labelledby", "about-app");
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "about__head");
        builder.OpenComponent<BrandMark>(23);
        builder.AddComponentParameter(24, "Size", "md");
        builder.CloseComponent();
        builder.AddMarkupContent(25, "\r\n            ");
        builder.AddMarkupContent(26, "<div><h2 id=\"about-app\" class=\"about__title\">FenteVex</h2>\r\n                <p class=\"about__subtitle\">Metering of Things</p></div>");
        builder.CloseElement();
        builder.AddMarkupContent(27, "\r\n        ");
        builder.OpenElement(28, "p");
        builder.AddContent(29, L["About_Text"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(30, "\r\n        ");
        builder.OpenElement(31, "ul");
        builder.AddAttribute(32, "class", "features");
        // Every row reuses the same sequence numbers, which is what the diff expects for repeated
        // content.
        for (var i = 0; i < Features.Length; i++)
        {
            var (icon, key) = Features[i];
            // Whitespace markup goes only between items, so four features give three separators.
            if (i > 0)
            {
                builder.AddMarkupContent(33, "\r\n            ");
            }

            builder.OpenElement(34, "li");
            builder.AddAttribute(35, "class", "feature");
            builder.OpenElement(36, "span");
            builder.AddAttribute(37, "class", "feature__icon");
            builder.AddAttribute(38, "aria-hidden", "true");
            builder.OpenComponent<Icon>(39);
            builder.AddComponentParameter(40, "Name", icon);
            builder.AddComponentParameter(41, "Size", 20);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddContent(42, L[key].Value);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(43, "\r\n\r\n    ");

        // Feedback form, or the thank-you notice once it was sent.
        builder.OpenElement(44, "section");
        builder.AddAttribute(45, "class", "section card form-card");
        // Must match the id given to the h2 just below.
        builder.AddAttribute(46, "aria-labelledby", "feedback-title");
        builder.OpenElement(47, "h2");
        builder.AddAttribute(48, "id", "feedback-title");
        builder.AddAttribute(49, "class", "section-label");
        builder.AddContent(50, L["Feedback_Title"].Value);
        builder.CloseElement();
        // Chosen on each render from sent, so setting the field is enough to switch views.
        if (sent)
        {
            builder.OpenElement(51, "p");
            builder.AddAttribute(52, "class", "notice notice--info");
            builder.AddAttribute(53, "role", "status");
            builder.OpenComponent<Icon>(54);
            builder.AddComponentParameter(55, "Name", "check");
            builder.AddComponentParameter(56, "Size", 18);
            builder.CloseComponent();
            builder.AddContent(57, L["Feedback_Thanks"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(58, "\r\n            ");
            builder.OpenElement(59, "button");
            builder.AddAttribute(60, "type", "button");
            builder.AddAttribute(61, "class", "btn btn-secondary");
            // Resets sent and message to show an empty form again, while kind and mayContact keep
            // their values.
            builder.AddAttribute(62, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                sent = false;
                message = string.Empty;
            }));
            builder.AddContent(63, L["Feedback_Another"].Value);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(64, "form");
            builder.AddAttribute(65, "class", "form");
            // Pressing the submit button, or submitting the form from a field, runs SendAsync.
            builder.AddAttribute(66, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, SendAsync));
            // Turns off browser validation, leaving the check in SendAsync in charge.
            builder.AddAttribute(67, "novalidate");
            builder.OpenElement(68, "p");
            builder.AddAttribute(69, "class", "field-hint");
            builder.AddContent(70, L["Feedback_Text"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(71, "\r\n                ");

            builder.OpenElement(72, "fieldset");
            builder.AddAttribute(73, "class", "field");
            builder.OpenElement(74, "legend");
            builder.AddAttribute(75, "class", "field-label");
            builder.AddContent(76, L["Feedback_Kind"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(77, "\r\n                    ");
            builder.OpenElement(78, "div");
            builder.AddAttribute(79, "class", "segmented");
            // One radio per FeedbackKind member, in the order Enum.GetValues returns. Each label's
            // text uses the key Feedback_ plus the member name, so a new member needs a matching
            // string.
            foreach (var option in Enum.GetValues<FeedbackKind>())
            {
                builder.OpenElement(80, "label");
                // The is-selected class marks the current option for styling. When it does not
                // match, the class value ends in a trailing space.
                builder.AddAttribute(81, "class", "segmented__option " + (kind == option ? "is-selected" : null));
                builder.OpenElement(82, "input");
                builder.AddAttribute(83, "type", "radio");
                builder.AddAttribute(84, "name", "feedback-kind");
                builder.AddAttribute(85, "checked", kind == option);
                // Each iteration's lambda captures its own option, so choosing a radio sets kind
                // to that member.
                builder.AddAttribute(86, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => kind = option));
                builder.CloseElement();
                builder.AddMarkupContent(87, "\r\n                                ");
                builder.AddContent(88, L[$"Feedback_{option}"].Value);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(89, "\r\n                ");

            builder.OpenElement(90, "div");
            builder.AddAttribute(91, "class", "field");
            builder.OpenElement(92, "label");
            builder.AddAttribute(93, "class", "field-label");
            builder.AddAttribute(94, "for", "feedback-message");
            builder.AddContent(95, L["Feedback_Message"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(96, "\r\n                    ");
            builder.OpenElement(97, "textarea");
            builder.AddAttribute(98, "id", "feedback-message");
            builder.AddAttribute(99, "class", "input");
            builder.AddAttribute(100, "rows", "5");
            // Caps typing at 2000 characters in the browser, while SendAsync itself does not check
            // the length.
            builder.AddAttribute(101, "maxlength", 2000);
            builder.AddAttribute(102, "aria-invalid", error != null ? "true" : "false");
            // Two-way binding written out: value shows message, and the change event writes it
            // back. SetUpdatesAttributeName tells the renderer that this event changes value, so
            // it keeps the element in sync.
            builder.AddAttribute(103, "value", BindConverter.FormatValue(message));
            builder.AddAttribute(104, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => message = value, message));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(105, "\r\n                ");

            builder.OpenElement(106, "label");
            builder.AddAttribute(107, "class", "choice");
            builder.OpenElement(108, "input");
            builder.AddAttribute(109, "type", "checkbox");
            // The same binding pattern ties the checkbox's checked state to mayContact.
            builder.AddAttribute(110, "checked", BindConverter.FormatValue(mayContact));
            builder.AddAttribute(111, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => mayContact = value, mayContact));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(112, "\r\n                    ");
            builder.OpenElement(113, "span");
            builder.AddContent(114, L["Feedback_MayContact"].Value);
            builder.CloseElement();
            builder.CloseElement();

            // Rendered only after a failed check or a failed send, and role alert makes screen
            // readers announce it.
            if (error != null)
            {
                builder.OpenElement(115, "p");
                builder.AddAttribute(116, "class", "field-error");
                builder.AddAttribute(117, "role", "alert");
                builder.AddContent(118, error);
                builder.CloseElement();
            }

            builder.OpenElement(119, "div");
            builder.AddAttribute(120, "class", "form-actions");
            builder.OpenElement(121, "button");
            builder.AddAttribute(122, "type", "submit");
            builder.AddAttribute(123, "class", "btn btn-primary");
            // Blocks repeated submits while a request is running.
            builder.AddAttribute(124, "disabled", sending);
            builder.OpenComponent<Icon>(125);
            builder.AddComponentParameter(126, "Name", "message");
            builder.AddComponentParameter(127, "Size", 18);
            builder.CloseComponent();
            builder.AddContent(128, L["Feedback_Send"].Value);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(129, "\r\n\r\n    ");

        // The footer sits inside the outer form-page div, after both sections.
        builder.OpenComponent<AppFooter>(130);
        builder.CloseComponent();
        builder.CloseElement();
    }
}
