/*
 * Builds the app shell: a header, a main area whose page body is wrapped in an error boundary and
 * an authorization switch, an update dialog and a fallback unhandled-error bar. On initialization
 * it subscribes to navigation requests and location changes, and it keeps `ErrorReporter.Page` set
 * to the current path. On the first render it starts the update monitor, loads saved preferences,
 * and passes a `ThemeState` reference to the `watchColorScheme` function of a JavaScript module.
 * `Dispose` removes both event handlers and releases that reference.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Microsoft.Extensions.Localization;
using Fentevex.Shared.Components;
using Fentevex.Shared.Diagnostics;
using Fentevex.Shared.Localization;
using Fentevex.Shared.Services;
namespace Fentevex.Shared.Layout;

public class MainLayout : LayoutComponentBase, IDisposable
{
    /// <summary>
    /// Created on the first render and held until `Dispose`, so the JavaScript side can keep
    /// calling into `ThemeState` after the module reference is released. It stays null if loading
    /// fails before it is created, so `Dispose` null-checks it.
    /// </summary>
    private DotNetObjectReference<ThemeState>? themeCallback;
    /// <summary>
    /// Set by the reference capture in `BuildRenderTree`. It is null until the first render, so
    /// every use goes through `?.`.
    /// </summary>
    private ErrorBoundary errorBoundary = default!;

    [Inject] private ILogger<MainLayout> Logger { get; set; } = default!;

    [Inject] private ErrorReporter Errors { get; set; } = default!;

    [Inject] private IJSRuntime JS { get; set; } = default!;

    [Inject] private ThemeState Theme { get; set; } = default!;

    [Inject] private UpdateMonitor Updates { get; set; } = default!;

    [Inject] private AppPreferences Preferences { get; set; } = default!;

    [Inject] private NavigationManager Navigation { get; set; } = default!;

    [Inject] private NavigationRequests NavigationRequests { get; set; } = default!;

    [Inject] private IStringLocalizer<AppStrings> L { get; set; } = default!;

    protected override void OnInitialized()
    {
        NavigationRequests.Requested += OnNavigationRequested;
        Navigation.LocationChanged += OnLocationChanged;
        // `LocationChanged` fires only on later navigations, so the starting page is recorded
        // here.
        Errors.Page = CurrentPage();

        // A navigation may have been requested before this layout subscribed.
        OnNavigationRequested();
    }

    /// <summary>
    /// Runs whenever the layout receives parameters, such as a new `Body` after navigation.
    /// `Recover` clears a caught error so the new page renders instead of the error view; before
    /// the first render the field is still null and nothing happens.
    /// </summary>
    protected override void OnParametersSet() => errorBoundary?.Recover();

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // This call sits outside the try, so a failure here is not caught by the handler
            // below.
            Updates.Start();

            try
            {
                // Preferences load before the color-scheme watcher is attached. A failure at any
                // step skips the remaining steps.
                await Preferences.LoadAsync();

                themeCallback = DotNetObjectReference.Create(Theme);
                // `await using` releases the module reference when the try block ends.
                await using var module = await JS.InvokeAsync<IJSObjectReference>("import", "./_content/Fentevex.Shared/js/app.js");
                await module.InvokeVoidAsync("watchColorScheme", themeCallback);
            }
            catch (Exception error)
            {
                // The error is only logged, so the layout keeps rendering without the saved
                // appearance.
                Logger.LogError(error, "Could not load the saved appearance.");
            }
        }
    }

    private string CurrentPage()
    {
        // Strips the base URI, then drops any query or fragment and adds a leading slash. For
        // example, `entry/new?id=3#top` becomes `/entry/new`, and the base page itself becomes
        // `/`.
        var relative = Navigation.ToBaseRelativePath(Navigation.Uri);
        return "/" + relative.Split('?', '#')[0];
    }

    private void OnLocationChanged(object? sender, LocationChangedEventArgs e) => Errors.Page = CurrentPage();

    /// <summary>
    /// Applies a pending navigation request on the renderer's dispatcher.
    /// </summary>
    private void OnNavigationRequested() => _ = InvokeAsync(() =>
    {
        // `TakePending` hands over the request, so a request consumed on initialization is not
        // applied again when the event fires. Nothing happens when no target is pending.
        if (NavigationRequests.TakePending() is { } target)
        {
            // Trimming the leading slash makes the target relative to the app base: `/settings`
            // goes to `settings` under the base path, not the host root. `forceLoad: false` keeps
            // routing on the client.
            Navigation.NavigateTo(target.TrimStart('/'), forceLoad: false);
        }
    });

    public void Dispose()
    {
        NavigationRequests.Requested -= OnNavigationRequested;
        Navigation.LocationChanged -= OnLocationChanged;
        themeCallback?.Dispose();
    }

    /// <summary>
    /// The error boundary wraps only the main content, so the header, update dialog and error bar
    /// stay usable when a page throws.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app-shell");
        builder.AddAttribute(2, "b-ynsvqs3d3z");
        builder.OpenComponent<NavHeader>(3);
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\r\n    ");
        builder.OpenElement(5, "main");
        builder.AddAttribute(6, "class", "app-main");
        builder.AddAttribute(7, "b-ynsvqs3d3z");
        builder.OpenComponent<ErrorBoundary>(8);
        // Signed-in users get `Body` inside `SessionGate`, signed-out users get the login screen,
        // and a loading view shows while the authentication state is resolving.
        builder.AddAttribute(9, "ChildContent", (RenderFragment)((RenderTreeBuilder guarded) => {
            guarded.OpenComponent<AuthorizeView>(10);
            guarded.AddAttribute(11, "Authorized", (RenderFragment<AuthenticationState>)((AuthenticationState context) => (RenderTreeBuilder authorized) => {
                authorized.OpenComponent<SessionGate>(12);
                authorized.AddAttribute(13, "ChildContent", (RenderFragment)((RenderTreeBuilder gated) => {
                    gated.AddContent(14, Body);
                }
                ));
                authorized.CloseComponent();
            }));
            guarded.AddAttribute(15, "NotAuthorized", (RenderFragment<AuthenticationState>)((AuthenticationState context) => (RenderTreeBuilder signIn) => {
                signIn.OpenComponent<LoginScreen>(16);
                signIn.CloseComponent();
            }));
            guarded.AddAttribute(17, "Authorizing", (RenderFragment)((RenderTreeBuilder authorizing) => {
                authorizing.OpenComponent<StateViews>(18);
                authorizing.AddComponentParameter(19, "Kind", "loading");
                authorizing.CloseComponent();
            }
            ));
            guarded.CloseComponent();
        }
        ));
        builder.AddAttribute(20, "ErrorContent", (RenderFragment<Exception>)((Exception context) => (RenderTreeBuilder error) => {
            error.OpenComponent<StateViews>(21);
            error.AddComponentParameter(22, "Kind", "error");
            error.AddComponentParameter(23, "Message", (string)L["Error_Unhandled"]);
            // Retrying clears the caught error and renders the guarded content again.
            error.AddComponentParameter(24, "OnRetry", EventCallback.Factory.Create(this, () => errorBoundary?.Recover()));
            error.CloseComponent();
        }));
        builder.AddComponentReferenceCapture(25, value => errorBoundary = (ErrorBoundary)value);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(26, "\r\n\r\n");
        builder.OpenComponent<UpdateDialog>(27);
        builder.CloseComponent();
        builder.AddMarkupContent(28, "\r\n\r\n");
        builder.OpenElement(29, "div");
        // This is the element id the Blazor script shows when an unhandled error occurs outside an
        // error boundary.
        builder.AddAttribute(30, "id", "blazor-error-ui");
        builder.AddAttribute(31, "data-nosnippet");
        builder.AddAttribute(32, "b-ynsvqs3d3z");
        builder.AddContent(33, L["Error_Unhandled"]);
        builder.AddMarkupContent(34, "\r\n    ");
        builder.OpenElement(35, "a");
        builder.AddAttribute(36, "href", ".");
        builder.AddAttribute(37, "class", "reload");
        builder.AddAttribute(38, "b-ynsvqs3d3z");
        builder.AddContent(39, L["Error_Reload"]);
        builder.CloseElement();
        builder.AddMarkupContent(40, "\r\n    ");
        builder.OpenElement(41, "span");
        builder.AddAttribute(42, "class", "dismiss");
        builder.AddAttribute(43, "role", "button");
        builder.AddAttribute(44, "aria-label", L["Error_Dismiss"]);
        builder.AddAttribute(45, "b-ynsvqs3d3z");
        builder.OpenComponent<Icon>(46);
        builder.AddComponentParameter(47, "Name", "x");
        builder.AddComponentParameter(48, "Size", 18);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
    }
}
