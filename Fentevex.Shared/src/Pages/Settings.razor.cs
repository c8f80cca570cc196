/*
 * Shows and edits the user's settings in a Blazor page whose render tree is built by hand instead
 * of from Razor markup. On start it subscribes to sync change events and loads local preferences,
 * account state, the server profile and the registered devices. Until the profile arrives it shows
 * a loading view, or an error view with a retry button if loading threw an API or HTTP error.
 * Theme, language, time zone, push and error-report choices are held in fields and written
 * together when the form is submitted. Device removal, sync, export, account deletion and sign-out
 * run as separate actions that share the busy flag, and two confirm dialogs open according to
 * pendingOnSignOut and confirmDelete.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Fentevex.Core.Contracts;
using Fentevex.Core.Validation;
using NodaTime;
using NodaTime.TimeZones;
using Fentevex.Shared.Components;
using Fentevex.Shared.Diagnostics;
using Fentevex.Shared.Localization;
using Fentevex.Shared.Services;

namespace Fentevex.Shared.Pages;

/// <summary>
/// Reached at /settings. The class implements IDisposable so that the framework calls Dispose when
/// the component leaves the tree, which removes the sync event handler.
/// </summary>
[Route("/settings")]
public class Settings : ComponentBase, IDisposable
{
    /// <summary>
    /// Assigned in LoadAsync. The null! only silences the nullable warning: the field stays null
    /// until that assignment succeeds, which is why the render code and Initials read it with the
    /// ?. operator.
    /// </summary>
    private AccountState account = null!;
    /// <summary>
    /// A null profile is the page's "still loading" signal in BuildRenderTree. After each
    /// successful save it is replaced by the server's response.
    /// </summary>
    private ProfileResponse? profile;
    /// <summary>
    /// A mutable copy of the server list, so RemoveDeviceAsync can drop one entry after the server
    /// confirms the delete without fetching the list again.
    /// </summary>
    private List<DeviceResponse> devices = [];
    /// <summary>
    /// The "system" defaults apply only until LoadAsync copies the stored values. A radio shows as
    /// checked only when the field equals one of the options in ProfileRules.Languages or
    /// ProfileRules.Themes.
    /// </summary>
    private string language = "system";
    private string theme = "system";
    /// <summary>
    /// When true, saving stores the "auto" marker and ignores zoneId. When false, zoneId must name
    /// a zone known to the TZDB provider, or SaveAsync stops with a field error.
    /// </summary>
    private bool automaticZone = true;
    private string? zoneId;
    /// <summary>
    /// These switch values are edited only in the component. Nothing is persisted until SaveAsync
    /// runs.
    /// </summary>
    private bool pushEnabled = true;
    private bool showCategoryName = true;
    private bool sendErrorReports = true;
    /// <summary>
    /// The diagnostics id paragraph is rendered only while this is not null.
    /// </summary>
    private string? installationId;
    /// <summary>
    /// Holds the number returned by PrepareSignOutAsync. Any value above zero opens the sign-out
    /// confirm dialog, and both cancelling and forcing sign-out set it back to zero.
    /// </summary>
    private int pendingOnSignOut;
    /// <summary>
    /// Maps a field name to its error codes for FieldError. It is replaced with a new dictionary
    /// rather than cleared, so the child component receives a different instance on every save
    /// attempt.
    /// </summary>
    private IReadOnlyDictionary<string, string[]> errors = new Dictionary<string, string[]>();
    /// <summary>
    /// saving disables only the Save button. busy is shared by sign-out, export, delete and both
    /// dialogs, so any one of those actions locks the others out.
    /// </summary>
    private bool saving;
    private bool busy;
    /// <summary>
    /// Set when loading fails. The render method then shows only the header and the error view, and
    /// the Retry callback runs LoadAsync again.
    /// </summary>
    private bool failed;
    /// <summary>
    /// Opens the delete confirm dialog. The delete button sets it, and it is cleared by Cancel or
    /// when deletion fails.
    /// </summary>
    private bool confirmDelete;
    /// <summary>
    /// A single status line shared by the save result and by errors from device removal, export and
    /// deletion. Only SaveAsync clears it, at its start.
    /// </summary>
    private string? saveMessage;

    /// <summary>
    /// The indexer that takes arguments formats the localized string with them, for example a count
    /// or a device name.
    /// </summary>
    [Inject] private IStringLocalizer<AppStrings> L { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private DataStore Store { get; set; } = null!;
    [Inject] private SyncService Sync { get; set; } = null!;
    [Inject] private FentevexSession Session { get; set; } = null!;
    [Inject] private ErrorReporter Errors { get; set; } = null!;
    [Inject] private IFileSaver Files { get; set; } = null!;
    [Inject] private AppPreferences Preferences { get; set; } = null!;
    [Inject] private FentevexApiClient Api { get; set; } = null!;
    [Inject] private IAccountService Accounts { get; set; } = null!;

    /// <summary>
    /// Uses the name, or the email when the name is null. It splits the text on spaces and joins
    /// the upper-cased first letter of at most two words in the current culture. For example, "ada
    /// king lovelace" gives "AK" and an email without spaces gives one letter. A null account gives
    /// an empty string, and so does a name that is empty, because an empty name does not fall back
    /// to the email.
    /// </summary>
    private string Initials
    {
        get
        {
            var source = account?.Name ?? account?.Email ?? string.Empty;
            return string.Concat(source.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Take(2)
                .Select(w => char.ToUpper(w[0], System.Globalization.CultureInfo.CurrentCulture)));
        }
    }

    /// <summary>
    /// Subscribes before loading so that sync changes made during the load also re-render the page.
    /// Returning the LoadAsync task lets the framework render the loading view first and render
    /// again when the task completes.
    /// </summary>
    protected override Task OnInitializedAsync()
    {
        Sync.Changed += OnSyncChanged;
        return LoadAsync();
    }

    /// <summary>
    /// Changed may be raised outside the renderer's synchronization context. InvokeAsync moves
    /// StateHasChanged onto that context, and the returned task is not awaited.
    /// </summary>
    private void OnSyncChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Unsubscribing stops the long-lived sync service from keeping a reference to this component
    /// and calling StateHasChanged on it after disposal.
    /// </summary>
    public void Dispose() => Sync.Changed -= OnSyncChanged;

    /// <summary>
    /// Serves both as the initial load and as the Retry handler. The awaits run in order, and a
    /// failure at any step leaves the earlier fields assigned and the later ones unchanged. Only
    /// ApiException and HttpRequestException are caught here; other exceptions propagate to the
    /// framework.
    /// </summary>
    private async Task LoadAsync()
    {
        failed = false;
        try
        {
            // Preferences must be loaded before their Language, Theme and TimeZone values are
            // copied below.
            await Preferences.LoadAsync();
            account = await Accounts.GetStateAsync();
            profile = await Api.GetProfileAsync();
            devices = (await Api.GetDevicesAsync()).ToList();

            language = Preferences.Language;
            theme = Preferences.Theme;
            // Only the exact string "auto" turns the switch on. zoneId is filled from the zone
            // Preferences resolves in both cases, so turning automatic mode off starts the picker
            // at the zone currently in use.
            automaticZone = Preferences.TimeZoneSetting == "auto";
            zoneId = Preferences.TimeZone.Id;
            // The push options come from the server profile, not from local preferences, unlike
            // language, theme and zone.
            pushEnabled = profile.PushEnabled;
            showCategoryName = profile.ShowCategoryNameInPush;
            sendErrorReports = await Errors.IsEnabledAsync();
            installationId = await Errors.GetInstallationIdAsync();
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException)
        {
            failed = true;
        }
    }

    /// <summary>
    /// Validates the zone, then writes local preferences, then error-report consent, then the
    /// server profile. If the language changed it reloads the app; otherwise it shows a saved
    /// message.
    /// </summary>
    private async Task SaveAsync()
    {
        saveMessage = null;
        errors = new Dictionary<string, string[]>();

        // A manual zone must exist in the TZDB provider. For example, "Europe/Berlin" passes and
        // "Mars/Base" does not. A null zoneId is passed as an empty string because GetZoneOrNull
        // does not accept null. This check runs before saving is set and before anything is
        // written.
        if (!automaticZone && DateTimeZoneProviders.Tzdb.GetZoneOrNull(zoneId ?? string.Empty) is null)
        {
            // The key must match the Field name given to FieldError under the picker, or the
            // message is not shown.
            errors = new Dictionary<string, string[]> { ["TimeZoneId"] = ["unknown_time_zone"] };
            return;
        }

        saving = true;
        try
        {
            // Preferences are saved first so that Preferences.TimeZone reflects the new setting
            // when the request below is built. The null-forgiving operator on zoneId relies on the
            // check above having passed in manual mode. The return value reports whether the
            // language changed.
            var languageChanged = await Preferences.SaveAsync(language, theme,
                automaticZone ? "auto" : zoneId!);
            await Errors.SetEnabledAsync(sendErrorReports);

            // The zone id is read back from Preferences instead of from zoneId, so in automatic
            // mode the request carries the resolved zone's id rather than the "auto" marker.
            profile = await Api.UpdateProfileAsync(new ProfileRequest(
                Preferences.TimeZone.Id, language, theme, pushEnabled, showCategoryName));

            // A new language needs every localized string to resolve again. The culture is applied
            // and the page is forcibly reloaded, so no saved message is set on this path.
            if (languageChanged)
            {
                AppPreferences.ApplyCulture(language);
                Navigation.Refresh(forceReload: true);
            }
            else
            {
                saveMessage = L["Settings_Saved"];
            }
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException)
        {
            saveMessage = L["Common_Error"];
        }
        finally
        {
            // Runs on every path, including exceptions that are not caught, so the Save button is
            // re-enabled.
            saving = false;
        }
    }

    /// <summary>
    /// The device is dropped from the local list only after the server delete returns. If the call
    /// fails, the list stays unchanged and the shared status line shows the error.
    /// </summary>
    private async Task RemoveDeviceAsync(DeviceResponse device)
    {
        try
        {
            await Api.DeleteDeviceAsync(device.Id);
            devices.Remove(device);
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException)
        {
            saveMessage = L["Common_Error"];
        }
    }

    /// <summary>
    /// Asks the server for the account export as JSON and hands it to the platform file saver under
    /// a fixed file name and MIME type. busy disables the other account actions while this runs.
    /// </summary>
    private async Task ExportAsync()
    {
        busy = true;
        try
        {
            var json = await Api.ExportAccountAsync();
            await Files.SaveAsync("fentevex-export.json", "application/json", json);
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException)
        {
            saveMessage = L["Common_Error"];
        }
        finally
        {
            busy = false;
        }
    }

    /// <summary>
    /// Runs in a fixed order: server delete, then clearing local data, then logout. A failure in
    /// the server call therefore leaves local data untouched. On a caught failure the dialog closes
    /// and the error appears in the status line.
    /// </summary>
    private async Task DeleteAccountAsync()
    {
        busy = true;
        try
        {
            await Api.DeleteAccountAsync();
            await Session.ForgetLocalDataAsync();
            await Accounts.LogoutAsync();
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException)
        {
            confirmDelete = false;
            saveMessage = L["Common_Error"];
        }
        finally
        {
            busy = false;
        }
    }

    /// <summary>
    /// Checks states in priority order: syncing, offline (with the pending count), error, then any
    /// other state. For another state, pending changes win over the last sync time. For example, a
    /// state other than those three with PendingCount 3 gives the Sync_Pending text with 3. The
    /// last sync instant is shown in the user's zone relative to Session.Today, and Sync_Never
    /// appears only when no sync has happened and nothing is pending.
    /// </summary>
    private string SyncStatus => Sync.State switch
    {
        SyncState.Syncing => L["Sync_Running"],
        SyncState.Offline => L["Sync_Offline", Store.PendingCount],
        SyncState.Error => L["Sync_Error"],
        _ => Store.PendingCount > 0
            ? L["Sync_Pending", Store.PendingCount]
            : Sync.LastSyncAt is { } at
                ? L["Sync_DoneAt", Display.Moment(L, at.InZone(Preferences.TimeZone).LocalDateTime, Session.Today)]
                : L["Sync_Never"],
    };

    /// <summary>
    /// The button is disabled while syncing. The page updates through the Changed event rather than
    /// through this method's result.
    /// </summary>
    private async Task SyncNowAsync() => await Sync.SyncNowAsync();

    /// <summary>
    /// PrepareSignOutAsync reports how many local changes are still pending. Zero signs out at
    /// once. Any other count is stored, and storing it opens the confirm dialog instead of signing
    /// out.
    /// </summary>
    private async Task SignOutAsync()
    {
        busy = true;
        try
        {
            pendingOnSignOut = await Session.PrepareSignOutAsync();
            if (pendingOnSignOut == 0) await Session.SignOutAsync();
        }
        finally
        {
            busy = false;
        }
    }

    /// <summary>
    /// Resetting the count first closes the dialog before signing out regardless of pending
    /// changes.
    /// </summary>
    private async Task ForceSignOutAsync()
    {
        busy = true;
        try
        {
            pendingOnSignOut = 0;
            await Session.SignOutAsync();
        }
        finally
        {
            busy = false;
        }
    }

    /// <summary>
    /// Sequence numbers are fixed per source position and are reused on each pass of a loop. The
    /// diff therefore matches loop items by position, and any new element needs a number that no
    /// other element in this method uses.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // PageTitle sets the browser tab title to the localized page name followed by the app
        // name.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, L["Nav_Settings"].Value);
            title.AddMarkupContent(3, " · FenteVex");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\n\n");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "page-header");
        builder.OpenElement(7, "h1");
        builder.AddAttribute(8, "class", "page-title");
        builder.AddContent(9, L["Nav_Settings"].Value);
        builder.CloseElement();
        builder.CloseElement();

        // The error check comes before the loading check because the profile is still null after a
        // failed first load. Both branches return early and render only the header.
        if (failed)
        {
            builder.OpenComponent<StateViews>(10);
            builder.AddComponentParameter(11, "Kind", "error");
            builder.AddComponentParameter(12, "OnRetry", EventCallback.Factory.Create(this, LoadAsync));
            builder.CloseComponent();
            return;
        }

        if (profile is null)
        {
            builder.OpenComponent<StateViews>(13);
            builder.AddComponentParameter(14, "Kind", "loading");
            builder.CloseComponent();
            return;
        }

        // The form covers the appearance, notification and diagnostics sections and the Save
        // button. The sync and account sections come after it closes, so their buttons never
        // submit it.
        builder.OpenElement(15, "form");
        builder.AddAttribute(16, "class", "settings");
        builder.AddAttribute(17, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, SaveAsync));

        builder.OpenElement(18, "section");
        builder.AddAttribute(19, "class", "section");
        builder.AddAttribute(20, "aria-labelledby", "appearance-title");
        builder.OpenElement(21, "h2");
        builder.AddAttribute(22, "id", "appearance-title");
        builder.AddAttribute(23, "class", "section-label");
        builder.AddContent(24, L["Settings_Appearance"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(25, "\n");
        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "card section-card settings-grid");

        builder.OpenElement(28, "fieldset");
        builder.AddAttribute(29, "class", "field");
        builder.OpenElement(30, "legend");
        builder.AddAttribute(31, "class", "field-label");
        builder.AddContent(32, L["Settings_Theme"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(33, "\n");
        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "segmented");
        // Renders one radio per entry in ProfileRules.Themes and looks up its label under the key
        // "Theme_" followed by the option. When an option is not selected, concatenating null
        // leaves only the base class.
        foreach (var option in ProfileRules.Themes)
        {
            builder.OpenElement(36, "label");
            builder.AddAttribute(37, "class", "segmented__option " + (theme == option ? "is-selected" : null));
            builder.OpenElement(38, "input");
            builder.AddAttribute(39, "type", "radio");
            builder.AddAttribute(40, "name", "theme");
            builder.AddAttribute(41, "value", option);
            builder.AddAttribute(42, "checked", theme == option);
            // The handler assigns the option captured in this iteration instead of reading the
            // event value. The checked attribute is recomputed from theme on each render.
            builder.AddAttribute(43, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => theme = option));
            builder.CloseElement();
            builder.AddMarkupContent(44, "\n");
            builder.AddContent(45, L["Theme_" + option].Value);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(46, "\n");

        builder.OpenElement(47, "fieldset");
        builder.AddAttribute(48, "class", "field");
        builder.OpenElement(49, "legend");
        builder.AddAttribute(50, "class", "field-label");
        builder.AddContent(51, L["Settings_Language"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(52, "\n");
        builder.OpenElement(53, "div");
        builder.AddAttribute(54, "class", "segmented");
        // Works like the theme radios, using ProfileRules.Languages and "Language_" keys. A change
        // only takes effect when the form is saved.
        foreach (var option in ProfileRules.Languages)
        {
            builder.OpenElement(55, "label");
            builder.AddAttribute(56, "class", "segmented__option " + (language == option ? "is-selected" : null));
            builder.OpenElement(57, "input");
            builder.AddAttribute(58, "type", "radio");
            builder.AddAttribute(59, "name", "language");
            builder.AddAttribute(60, "value", option);
            builder.AddAttribute(61, "checked", language == option);
            builder.AddAttribute(62, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => language = option));
            builder.CloseElement();
            builder.AddMarkupContent(63, "\n");
            builder.AddContent(64, L["Language_" + option].Value);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(65, "\n");

        builder.OpenElement(66, "div");
        builder.AddAttribute(67, "class", "field");
        builder.OpenElement(68, "span");
        builder.AddAttribute(69, "class", "field-label");
        builder.AddContent(70, L["Settings_TimeZone"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(71, "\n");
        builder.OpenElement(72, "label");
        builder.AddAttribute(73, "class", "switch");
        builder.OpenElement(74, "input");
        builder.AddAttribute(75, "type", "checkbox");
        builder.AddAttribute(76, "role", "switch");
        builder.AddAttribute(77, "aria-describedby", "timezone-hint");
        // Hand-written form of a two-way checkbox binding. FormatValue renders the bool,
        // CreateBinder parses the changed value back into the field, and SetUpdatesAttributeName
        // tells the renderer that the browser itself updates "checked".
        builder.AddAttribute(78, "checked", BindConverter.FormatValue(automaticZone));
        builder.AddAttribute(79, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => automaticZone = value, automaticZone));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(80, "\n<span class=\"switch__track\" aria-hidden=\"true\"></span>\n");
        builder.OpenElement(81, "span");
        builder.AddAttribute(82, "class", "switch__text");
        // The label shows the device's own zone id so the user can see which zone automatic mode
        // will use.
        builder.AddContent(83, L["Settings_TimeZoneAuto", AppPreferences.DeviceTimeZone.Id].Value);
        builder.CloseElement();
        builder.CloseElement();
        // The picker and its FieldError exist only in manual mode. That matches validation, which
        // can only add a TimeZoneId error when automatic mode is off.
        if (!automaticZone)
        {
            builder.OpenElement(84, "label");
            builder.AddAttribute(85, "class", "visually-hidden");
            builder.AddAttribute(86, "for", "settings-timezone");
            builder.AddContent(87, L["Settings_TimeZoneManual"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(88, "\n");
            builder.OpenComponent<TimeZonePicker>(89);
            builder.AddComponentParameter(90, "Id", "settings-timezone");
            builder.AddComponentParameter(91, "Value", zoneId);
            // The picker writes straight into zoneId. The value is validated only when the form is
            // submitted.
            builder.AddComponentParameter(92, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => zoneId = value));
            builder.CloseComponent();
            builder.AddMarkupContent(93, "\n");
            builder.OpenComponent<FieldError>(94);
            builder.AddComponentParameter(95, "Field", "TimeZoneId");
            builder.AddComponentParameter(96, "Errors", errors);
            builder.CloseComponent();
        }
        builder.OpenElement(97, "p");
        builder.AddAttribute(98, "id", "timezone-hint");
        builder.AddAttribute(99, "class", "field-hint");
        builder.AddContent(100, L["Settings_TimeZoneHint"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(101, "\n\n");

        builder.OpenElement(102, "section");
        builder.AddAttribute(103, "class", "section");
        builder.AddAttribute(104, "aria-labelledby", "notifications-title");
        builder.OpenElement(105, "h2");
        builder.AddAttribute(106, "id", "notifications-title");
        builder.AddAttribute(107, "class", "section-label");
        builder.AddContent(108, L["Settings_Notifications"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(109, "\n");
        builder.OpenElement(110, "div");
        builder.AddAttribute(111, "class", "card section-card settings-grid");

        builder.OpenElement(112, "div");
        builder.AddAttribute(113, "class", "field");
        builder.OpenElement(114, "label");
        builder.AddAttribute(115, "class", "switch");
        builder.OpenElement(116, "input");
        builder.AddAttribute(117, "type", "checkbox");
        builder.AddAttribute(118, "role", "switch");
        builder.AddAttribute(119, "aria-describedby", "push-enabled-hint");
        builder.AddAttribute(120, "checked", BindConverter.FormatValue(pushEnabled));
        // Uses the same hand-written binding as the time zone switch, applied to pushEnabled.
        builder.AddAttribute(121, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => pushEnabled = value, pushEnabled));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(122, "\n<span class=\"switch__track\" aria-hidden=\"true\"></span>\n");
        builder.OpenElement(123, "span");
        builder.AddAttribute(124, "class", "switch__text");
        builder.AddContent(125, L["Settings_PushEnabled"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(126, "\n");
        builder.OpenElement(127, "p");
        builder.AddAttribute(128, "id", "push-enabled-hint");
        builder.AddAttribute(129, "class", "field-hint");
        builder.AddContent(130, L["Settings_PushEnabledHint"].Value);
        builder.CloseElement();
        builder.CloseElement();

        // Turning push off hides the push setup and the category-name switch at once, before any
        // save. showCategoryName keeps its value and is still sent with the profile.
        if (pushEnabled)
        {
            builder.OpenComponent<PushSetup>(131);
            builder.AddComponentParameter(132, "ShowTest", true);
            builder.CloseComponent();
            builder.AddMarkupContent(133, "\n");
            builder.OpenElement(134, "div");
            builder.AddAttribute(135, "class", "field");
            builder.OpenElement(136, "label");
            builder.AddAttribute(137, "class", "switch");
            builder.OpenElement(138, "input");
            builder.AddAttribute(139, "type", "checkbox");
            builder.AddAttribute(140, "role", "switch");
            builder.AddAttribute(141, "aria-describedby", "category-name-hint");
            builder.AddAttribute(142, "checked", BindConverter.FormatValue(showCategoryName));
            builder.AddAttribute(143, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => showCategoryName = value, showCategoryName));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(144, "\n<span class=\"switch__track\" aria-hidden=\"true\"></span>\n");
            builder.OpenElement(145, "span");
            builder.AddAttribute(146, "class", "switch__text");
            builder.AddContent(147, L["Settings_ShowCategoryName"].Value);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(148, "\n");
            builder.OpenElement(149, "p");
            builder.AddAttribute(150, "id", "category-name-hint");
            builder.AddAttribute(151, "class", "field-hint");
            builder.AddContent(152, L["Settings_ShowCategoryNameHint"].Value);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(153, "div");
        builder.AddAttribute(154, "class", "field");
        builder.OpenElement(155, "span");
        builder.AddAttribute(156, "class", "field-label");
        builder.AddContent(157, L["Settings_Devices"].Value);
        builder.CloseElement();
        // An empty device list shows a hint instead of an empty list element.
        if (devices.Count == 0)
        {
            builder.OpenElement(158, "p");
            builder.AddAttribute(159, "class", "field-hint");
            builder.AddContent(160, L["Settings_NoDevices"].Value);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(161, "ul");
            builder.AddAttribute(162, "class", "alert-list");
            foreach (var device in devices)
            {
                // The platform label key is built from the enum name. The remove label falls back
                // to the raw enum text when the device has no name, while the title falls back to
                // the localized platform name.
                var platformName = L[$"Platform_{device.Platform}"].Value;
                var removeLabel = L["Settings_RemoveDevice", device.Name ?? device.Platform.ToString()].Value;

                builder.OpenElement(163, "li");
                builder.AddAttribute(164, "class", "alert-list__item");
                builder.OpenElement(165, "span");
                builder.AddAttribute(166, "class", "alert-list__icon");
                builder.AddAttribute(167, "aria-hidden", "true");
                builder.OpenComponent<Icon>(168);
                // Web devices get a globe icon and every other platform gets a bell.
                builder.AddComponentParameter(169, "Name", device.Platform == DevicePlatform.Web ? "globe" : "bell");
                builder.AddComponentParameter(170, "Size", 18);
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(171, "\n");
                builder.OpenElement(172, "div");
                builder.AddAttribute(173, "class", "alert-list__body");
                builder.OpenElement(174, "span");
                builder.AddAttribute(175, "class", "alert-list__title");
                builder.AddContent(176, device.Name ?? platformName);
                builder.CloseElement();
                builder.AddMarkupContent(177, "\n");
                builder.OpenElement(178, "span");
                builder.AddAttribute(179, "class", "alert-list__meta");
                builder.AddContent(180, platformName);
                builder.AddMarkupContent(181, " · ");
                // The last-seen instant is converted to the user's chosen zone, then formatted by
                // Display.Moment relative to Session.Today.
                builder.AddContent(182, L["Settings_LastSeen", Display.Moment(L, device.LastSeenAt.InZone(Preferences.TimeZone).LocalDateTime, Session.Today)].Value);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(183, "\n");
                builder.OpenElement(184, "button");
                builder.AddAttribute(185, "type", "button");
                builder.AddAttribute(186, "class", "icon-btn icon-btn--danger");
                // type="button" keeps this inside-form button from submitting the settings. The
                // lambda captures this iteration's device.
                builder.AddAttribute(187, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveDeviceAsync(device)));
                builder.AddAttribute(188, "aria-label", removeLabel);
                builder.AddAttribute(189, "title", removeLabel);
                builder.OpenComponent<Icon>(190);
                builder.AddComponentParameter(191, "Name", "trash");
                builder.AddComponentParameter(192, "Size", 18);
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(193, "\n\n");

        builder.OpenElement(194, "section");
        builder.AddAttribute(195, "class", "section");
        builder.AddAttribute(196, "aria-labelledby", "diagnostics-title");
        builder.OpenElement(197, "h2");
        builder.AddAttribute(198, "id", "diagnostics-title");
        builder.AddAttribute(199, "class", "section-label");
        builder.AddContent(200, L["Settings_Diagnostics"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(201, "\n");
        builder.OpenElement(202, "div");
        builder.AddAttribute(203, "class", "card section-card settings-grid");
        builder.OpenElement(204, "div");
        builder.AddAttribute(205, "class", "field");
        builder.OpenElement(206, "label");
        builder.AddAttribute(207, "class", "switch");
        builder.OpenElement(208, "input");
        builder.AddAttribute(209, "type", "checkbox");
        builder.AddAttribute(210, "role", "switch");
        builder.AddAttribute(211, "aria-describedby", "error-reports-hint");
        builder.AddAttribute(212, "checked", BindConverter.FormatValue(sendErrorReports));
        // Uses the same binding pattern as the other switches. The value is stored with the error
        // reporter only when the form is saved.
        builder.AddAttribute(213, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => sendErrorReports = value, sendErrorReports));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(214, "\n<span class=\"switch__track\" aria-hidden=\"true\"></span>\n");
        builder.OpenElement(215, "span");
        builder.AddAttribute(216, "class", "switch__text");
        builder.AddContent(217, L["Settings_ErrorReports"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(218, "\n");
        builder.OpenElement(219, "p");
        builder.AddAttribute(220, "id", "error-reports-hint");
        builder.AddAttribute(221, "class", "field-hint");
        builder.AddContent(222, L["Settings_ErrorReportsHint"].Value);
        builder.CloseElement();
        // The diagnostics id is shown only when the error reporter returned one.
        if (installationId != null)
        {
            builder.OpenElement(223, "p");
            builder.AddAttribute(224, "class", "field-hint");
            builder.AddContent(225, L["Settings_DiagnosticsId", installationId].Value);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(226, "\n\n");

        builder.OpenElement(227, "div");
        builder.AddAttribute(228, "class", "settings-actions");
        builder.OpenElement(229, "button");
        builder.AddAttribute(230, "type", "submit");
        builder.AddAttribute(231, "class", "btn btn-primary");
        // Disabled during SaveAsync so the form cannot be submitted twice while saving is in
        // progress.
        builder.AddAttribute(232, "disabled", saving);
        builder.AddContent(233, L["Settings_Save"].Value);
        builder.CloseElement();
        // role="status" lets assistive technology announce the save or error text when it appears.
        if (saveMessage != null)
        {
            builder.OpenElement(234, "span");
            builder.AddAttribute(235, "class", "field-hint");
            builder.AddAttribute(236, "role", "status");
            builder.AddContent(237, saveMessage);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(238, "section");
        builder.AddAttribute(239, "class", "section");
        builder.AddAttribute(240, "aria-labelledby", "sync-title");
        builder.OpenElement(241, "h2");
        builder.AddAttribute(242, "id", "sync-title");
        builder.AddAttribute(243, "class", "section-label");
        builder.AddContent(244, L["Settings_Sync"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(245, "\n");
        builder.OpenElement(246, "div");
        builder.AddAttribute(247, "class", "card section-card settings-grid");
        builder.OpenElement(248, "div");
        builder.AddAttribute(249, "class", "settings-row");
        builder.OpenElement(250, "div");
        builder.OpenElement(251, "p");
        builder.AddAttribute(252, "class", "settings-row__title");
        // Re-evaluated on every render, and sync changes trigger renders through OnSyncChanged.
        builder.AddContent(253, SyncStatus);
        builder.CloseElement();
        builder.AddMarkupContent(254, "\n");
        builder.OpenElement(255, "p");
        builder.AddAttribute(256, "class", "settings-row__text");
        builder.AddContent(257, L["Settings_SyncText"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(258, "\n");
        builder.OpenElement(259, "button");
        builder.AddAttribute(260, "type", "button");
        builder.AddAttribute(261, "class", "btn btn-secondary");
        builder.AddAttribute(262, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SyncNowAsync));
        // Disabled while a sync runs, so a second manual sync cannot start.
        builder.AddAttribute(263, "disabled", Sync.State == SyncState.Syncing);
        builder.OpenComponent<Icon>(264);
        builder.AddComponentParameter(265, "Name", "refresh");
        builder.AddComponentParameter(266, "Size", 18);
        builder.CloseComponent();
        builder.AddContent(267, L["Settings_SyncNow"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(268, "section");
        builder.AddAttribute(269, "class", "section");
        builder.AddAttribute(270, "aria-labelledby", "account-title");
        builder.OpenElement(271, "h2");
        builder.AddAttribute(272, "id", "account-title");
        builder.AddAttribute(273, "class", "section-label");
        builder.AddContent(274, L["Settings_Account"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(275, "\n");
        builder.OpenElement(276, "div");
        builder.AddAttribute(277, "class", "card section-card settings-grid");

        builder.OpenElement(278, "div");
        builder.AddAttribute(279, "class", "settings-row");
        builder.OpenElement(280, "div");
        builder.AddAttribute(281, "class", "account");
        builder.OpenElement(282, "span");
        builder.AddAttribute(283, "class", "avatar");
        builder.AddAttribute(284, "aria-hidden", "true");
        // The avatar is hidden from assistive technology because the name or email is written out
        // next to it.
        builder.AddContent(285, Initials);
        builder.CloseElement();
        builder.AddMarkupContent(286, "\n");
        builder.OpenElement(287, "div");
        builder.AddAttribute(288, "class", "account__text");
        builder.OpenElement(289, "p");
        builder.AddAttribute(290, "class", "settings-row__title");
        // The title shows the name, or the email when there is no name. The second line repeats
        // the email only when both are present.
        builder.AddContent(291, account?.Name ?? account?.Email);
        builder.CloseElement();
        if (account?.Email != null && account.Name != null)
        {
            builder.OpenElement(292, "p");
            builder.AddAttribute(293, "class", "settings-row__text");
            builder.AddContent(294, account.Email);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(295, "\n");
        builder.OpenElement(296, "button");
        builder.AddAttribute(297, "type", "button");
        builder.AddAttribute(298, "class", "btn btn-secondary");
        // Disabled while any account action runs, since busy is shared by all of them.
        builder.AddAttribute(299, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SignOutAsync));
        builder.AddAttribute(300, "disabled", busy);
        builder.OpenComponent<Icon>(301);
        builder.AddComponentParameter(302, "Name", "log-out");
        builder.AddComponentParameter(303, "Size", 18);
        builder.CloseComponent();
        builder.AddContent(304, L["Settings_SignOut"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(305, "\n");

        builder.OpenElement(306, "div");
        builder.AddAttribute(307, "class", "settings-row settings-row--divided");
        builder.OpenElement(308, "span");
        builder.AddAttribute(309, "class", "settings-row__title");
        builder.AddContent(310, L["Settings_InfoFeedback"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(311, "\n");
        builder.OpenElement(312, "a");
        builder.AddAttribute(313, "class", "btn btn-secondary");
        builder.AddAttribute(314, "href", "about");
        builder.OpenComponent<Icon>(315);
        builder.AddComponentParameter(316, "Name", "message");
        builder.AddComponentParameter(317, "Size", 18);
        builder.CloseComponent();
        builder.AddContent(318, L["About_Feedback"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(319, "\n");

        builder.OpenElement(320, "div");
        builder.AddAttribute(321, "class", "settings-row settings-row--divided");
        builder.OpenElement(322, "span");
        builder.AddAttribute(323, "class", "settings-row__title");
        builder.AddContent(324, L["Settings_Data"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(325, "\n");
        builder.OpenElement(326, "div");
        builder.AddAttribute(327, "class", "button-row");
        builder.OpenElement(328, "button");
        builder.AddAttribute(329, "type", "button");
        builder.AddAttribute(330, "class", "btn btn-secondary");
        builder.AddAttribute(331, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportAsync));
        builder.AddAttribute(332, "disabled", busy);
        builder.OpenComponent<Icon>(333);
        builder.AddComponentParameter(334, "Name", "download");
        builder.AddComponentParameter(335, "Size", 18);
        builder.CloseComponent();
        builder.AddContent(336, L["Settings_Export"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(337, "\n");
        builder.OpenElement(338, "button");
        builder.AddAttribute(339, "type", "button");
        builder.AddAttribute(340, "class", "btn btn-tertiary btn--danger");
        // This button only opens the confirm dialog. The deletion itself runs from the dialog's
        // OnConfirm.
        builder.AddAttribute(341, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => confirmDelete = true));
        builder.AddAttribute(342, "disabled", busy);
        builder.OpenComponent<Icon>(343);
        builder.AddComponentParameter(344, "Name", "trash");
        builder.AddComponentParameter(345, "Size", 18);
        builder.CloseComponent();
        builder.AddContent(346, L["Settings_DeleteAccount"].Value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Opens whenever PrepareSignOutAsync reported pending changes, and its text includes that
        // count. Confirming forces sign-out despite the pending changes, and cancelling resets the
        // count to close the dialog.
        builder.OpenComponent<ConfirmDialog>(347);
        builder.AddComponentParameter(348, "IsOpen", pendingOnSignOut > 0);
        builder.AddComponentParameter(349, "Busy", busy);
        builder.AddComponentParameter(350, "Destructive", true);
        builder.AddComponentParameter(351, "Title", L["Settings_SignOutPendingTitle"].Value);
        builder.AddComponentParameter(352, "Text", L["Settings_SignOutPendingText", pendingOnSignOut].Value);
        builder.AddComponentParameter(353, "ConfirmLabel", L["Settings_SignOut"].Value);
        builder.AddComponentParameter(354, "CancelLabel", L["Common_Cancel"].Value);
        builder.AddComponentParameter(355, "OnConfirm", EventCallback.Factory.Create(this, ForceSignOutAsync));
        builder.AddComponentParameter(356, "OnCancel", EventCallback.Factory.Create(this, () => pendingOnSignOut = 0));
        builder.CloseComponent();

        // Stays open until Cancel, or until a failure clears confirmDelete. busy is passed so the
        // dialog reflects deletion in progress.
        builder.OpenComponent<ConfirmDialog>(357);
        builder.AddComponentParameter(358, "IsOpen", confirmDelete);
        builder.AddComponentParameter(359, "Busy", busy);
        builder.AddComponentParameter(360, "Title", L["Settings_DeleteTitle"].Value);
        builder.AddComponentParameter(361, "Text", L["Settings_DeleteText"].Value);
        builder.AddComponentParameter(362, "ConfirmLabel", L["Settings_DeleteAccount"].Value);
        builder.AddComponentParameter(363, "CancelLabel", L["Common_Cancel"].Value);
        builder.AddComponentParameter(364, "OnConfirm", EventCallback.Factory.Create(this, DeleteAccountAsync));
        builder.AddComponentParameter(365, "OnCancel", EventCallback.Factory.Create(this, () => confirmDelete = false));
        builder.CloseComponent();

        // The footer is rendered only on the full settings view, because the error and loading
        // branches return before this point.
        builder.OpenComponent<AppFooter>(366);
        builder.CloseComponent();
    }
}
