/*
 * Renders the signed-out welcome page and runs sign-in through the account service. On
 * initialization it asks the service for account state to decide whether to offer the demo form,
 * and falls back to no demo when that request fails. The sign-in button calls SignIn, whose busy
 * and failed flags feed the next render: they disable the button and show an error paragraph. The
 * learn-more link and the demo form appear only when running in the browser, and the demo form
 * also needs the server's flag.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using System;
using System.Net.Http;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Fentevex.Shared.Localization;
using Fentevex.Shared.Services;

namespace Fentevex.Shared.Components;

/// <summary>
/// Pantalla de benvinguda per a qui encara no ha iniciat sessió.
/// </summary>
/// <remarks>
/// Ofereix el botó d'inici de sessió i, al navegador i quan el servidor ho indica, un formulari
/// per a entrar a la demostració.
/// </remarks>
public class LoginScreen : ComponentBase
{
	[Inject]
	private IStringLocalizer<AppStrings> L { get; set; } = null!;


	[Inject]
	private ILogger<LoginScreen> Logger { get; set; } = null!;


	[Inject]
	private NavigationManager Navigation { get; set; } = null!;


	[Inject]
	private IAccountService Accounts { get; set; } = null!;


	/// <summary>
	/// True while a login call is in flight. It is rendered as the button's disabled attribute, so
	/// the button stays disabled until the call ends.
	/// </summary>
	private bool busy;


	/// <summary>
	/// Set when the last sign-in attempt threw. It keeps the alert paragraph visible until the next
	/// attempt clears it.
	/// </summary>
	private bool failed;


	/// <summary>
	/// Starts false, so the demo form stays hidden until the state request reports the demo as
	/// available.
	/// </summary>
	private bool demoAvailable;


	protected override async Task OnInitializedAsync()
	{
		// Only HttpRequestException and ApiException are absorbed here; any other exception from
		// GetStateAsync propagates out of initialization.
		try
		{
			var state = await Accounts.GetStateAsync();
			demoAvailable = state.DemoAvailable;
		}
		catch (Exception e) when (e is HttpRequestException or ApiException)
		{
			// Sense connexió amb el servidor la demostració no s'ofereix.
			demoAvailable = false;
		}
	}


	private async Task SignIn()
	{
		busy = true;
		failed = false;
		try
		{
			await Accounts.LoginAsync("/" + Navigation.ToBaseRelativePath(Navigation.Uri));
		}
		catch (Exception e)
		{
			// Every kind of failure is logged and turned into the generic error message rather
			// than rethrown.
			Logger.LogWarning(e, "Sign-in failed.");
			failed = true;
		}
		finally
		{
			// Cleared in finally so the button is re-enabled whether the login call succeeded or
			// threw.
			busy = false;
		}
	}


	/// <summary>
	/// Uses nine sequence numbers, from sequence to sequence + 8, so callers must space their
	/// starting values at least nine apart to keep each call site distinct for diffing.
	/// </summary>
	private static void RenderFeature(RenderTreeBuilder builder, int sequence, string icon, string text)
	{
		builder.OpenElement(sequence, "li");
		builder.AddAttribute(sequence + 1, "class", "feature");
		builder.OpenElement(sequence + 2, "span");
		builder.AddAttribute(sequence + 3, "class", "feature__icon");
		builder.AddAttribute(sequence + 4, "aria-hidden", "true");
		builder.OpenComponent<Icon>(sequence + 5);
		builder.AddComponentParameter(sequence + 6, "Name", icon);
		builder.AddComponentParameter(sequence + 7, "Size", 20);
		builder.CloseComponent();
		builder.CloseElement();
		builder.AddContent(sequence + 8, text);
		builder.CloseElement();
	}


	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenComponent<PageTitle>(0);
		builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "FenteVex – Metering of Things")));
		builder.CloseComponent();

		builder.OpenElement(4, "section");
		builder.AddAttribute(5, "class", "welcome");
		builder.AddAttribute(6, "aria-labelledby", "welcome-title");
		{
			builder.OpenElement(7, "div");
			builder.AddAttribute(8, "class", "welcome__hero");
			{
				builder.OpenComponent<BrandMark>(9);
				builder.AddComponentParameter(10, "Size", "lg");
				builder.AddComponentParameter(11, "Inverse", true);
				builder.CloseComponent();

				builder.OpenElement(13, "h1");
				builder.AddAttribute(14, "id", "welcome-title");
				builder.AddAttribute(15, "class", "welcome__title");
				builder.AddContent(16, L["Login_Title"]);
				builder.CloseElement();

				builder.OpenElement(18, "p");
				builder.AddAttribute(19, "class", "welcome__text");
				builder.AddContent(20, L["Login_Text"]);
				builder.CloseElement();
			}
			builder.CloseElement();

			builder.OpenElement(22, "div");
			builder.AddAttribute(23, "class", "welcome__body");
			{
				builder.OpenElement(24, "ul");
				builder.AddAttribute(25, "class", "features");
				// Starting values step by ten. The last feature occupies 56 to 64, which is why
				// the next element starts at 65.
				RenderFeature(builder, 26, "gauge", L["Login_Feature_Measure"]);
				RenderFeature(builder, 36, "chart-column", L["Login_Feature_Charts"]);
				RenderFeature(builder, 46, "target", L["Login_Feature_Goals"]);
				RenderFeature(builder, 56, "refresh", L["Login_Feature_Sync"]);
				builder.CloseElement();

				// The learn-more link is rendered only when the component runs in the browser.
				if (OperatingSystem.IsBrowser())
				{
					builder.OpenElement(65, "a");
					builder.AddAttribute(66, "class", "btn btn-tertiary welcome__more");
					builder.AddAttribute(67, "href", "info");
					builder.AddContent(68, L["Login_LearnMore"]);
					builder.OpenComponent<Icon>(70);
					builder.AddComponentParameter(71, "Name", "chevron-right");
					builder.AddComponentParameter(72, "Size", 18);
					builder.CloseComponent();
					builder.CloseElement();
				}

				builder.OpenElement(73, "button");
				builder.AddAttribute(74, "type", "button");
				builder.AddAttribute(75, "class", "btn btn-primary btn-wide");
				builder.AddAttribute(76, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SignIn));
				// Blazor renders the disabled attribute when busy is true and omits it when false.
				builder.AddAttribute(77, "disabled", busy);
				builder.AddContent(78, L["Login_Button"]);
				builder.CloseElement();

				// The demo form needs both a browser host and the flag read during initialization.
				// It posts to the demo action as a normal form submission, outside the component's
				// event handling.
				if (OperatingSystem.IsBrowser() && demoAvailable)
				{
					builder.OpenElement(79, "form");
					builder.AddAttribute(80, "method", "post");
					builder.AddAttribute(81, "action", "demo");
					builder.AddAttribute(82, "class", "welcome__demo");
					builder.OpenElement(83, "input");
					builder.AddAttribute(84, "type", "hidden");
					builder.AddAttribute(85, "name", "lang");
					// Sends the two-letter code of the current UI culture, for example ca for
					// Catalan.
					builder.AddAttribute(86, "value", CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
					builder.CloseElement();
					builder.OpenElement(88, "button");
					builder.AddAttribute(89, "type", "submit");
					builder.AddAttribute(90, "class", "btn btn-secondary btn-wide");
					builder.OpenComponent<Icon>(91);
					builder.AddComponentParameter(92, "Name", "sparkles");
					builder.AddComponentParameter(93, "Size", 18);
					builder.CloseComponent();
					builder.AddContent(94, L["Demo_Start"]);
					builder.CloseElement();
					builder.OpenElement(96, "span");
					builder.AddAttribute(97, "class", "welcome__hint");
					builder.AddContent(98, L["Demo_StartHint"]);
					builder.CloseElement();
					builder.CloseElement();
				}

				// Shown after a failed SignIn; role alert lets assistive technology announce the
				// message.
				if (failed)
				{
					builder.OpenElement(99, "p");
					builder.AddAttribute(100, "class", "field-error welcome__error");
					builder.AddAttribute(101, "role", "alert");
					builder.AddContent(102, L["Common_Error"]);
					builder.CloseElement();
				}

				builder.OpenElement(103, "p");
				builder.AddAttribute(104, "class", "welcome__hint");
				builder.AddContent(105, L["Login_SignUpHint"]);
				builder.CloseElement();
			}
			builder.CloseElement();
		}
		builder.CloseElement();

		builder.OpenComponent<AppDownloads>(107);
		builder.AddComponentParameter(108, "Id", "login-downloads");
		builder.CloseComponent();

		builder.OpenComponent<AppFooter>(110);
		builder.CloseComponent();
	}
}
