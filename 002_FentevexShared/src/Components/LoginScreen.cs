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


	private bool busy;


	private bool failed;


	private bool demoAvailable;


	/// <summary>
	/// Any other exception from GetStateAsync is not caught here and propagates out of
	/// initialisation.
	/// </summary>
	protected override async Task OnInitializedAsync()
	{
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


	/// <summary>
	/// Busy disables the button while LoginAsync runs; failed is cleared first so an earlier error
	/// vanishes on retry.
	/// </summary>
	private async Task SignIn()
	{
		busy = true;
		failed = false;
		try
		{
			// The return path is the current page relative to the base, with a leading slash, so
			// sign-in comes back here.
			await Accounts.LoginAsync("/" + Navigation.ToBaseRelativePath(Navigation.Uri));
		}
		catch (Exception e)
		{
			Logger.LogWarning(e, "Sign-in failed.");
			failed = true;
		}
		finally
		{
			busy = false;
		}
	}


	/// <summary>
	/// Uses nine sequence numbers, sequence to sequence + 8; callers space calls ten apart (26, 36,
	/// 46, 56) so ranges never overlap.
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


	protected override void BuildRenderTree(RenderTreeBuilder __builder)
	{
		__builder.OpenComponent<PageTitle>(0);
		// Sequence 2 belongs to the inner fragment's builder, not this one.
		__builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "FenteVex – Metering of Things")));
		__builder.CloseComponent();

		__builder.OpenElement(4, "section");
		__builder.AddAttribute(5, "class", "welcome");
		__builder.AddAttribute(6, "aria-labelledby", "welcome-title");
		{
			__builder.OpenElement(7, "div");
			__builder.AddAttribute(8, "class", "welcome__hero");
			{
				__builder.OpenComponent<BrandMark>(9);
				__builder.AddComponentParameter(10, "Size", "lg");
				__builder.AddComponentParameter(11, "Inverse", true);
				__builder.CloseComponent();

				__builder.OpenElement(13, "h1");
				__builder.AddAttribute(14, "id", "welcome-title");
				__builder.AddAttribute(15, "class", "welcome__title");
				__builder.AddContent(16, L["Login_Title"]);
				__builder.CloseElement();

				__builder.OpenElement(18, "p");
				__builder.AddAttribute(19, "class", "welcome__text");
				__builder.AddContent(20, L["Login_Text"]);
				__builder.CloseElement();
			}
			__builder.CloseElement();

			__builder.OpenElement(22, "div");
			__builder.AddAttribute(23, "class", "welcome__body");
			{
				__builder.OpenElement(24, "ul");
				__builder.AddAttribute(25, "class", "features");
				RenderFeature(__builder, 26, "gauge", L["Login_Feature_Measure"]);
				RenderFeature(__builder, 36, "chart-column", L["Login_Feature_Charts"]);
				RenderFeature(__builder, 46, "target", L["Login_Feature_Goals"]);
				RenderFeature(__builder, 56, "refresh", L["Login_Feature_Sync"]);
				__builder.CloseElement();

				// The "learn more" link and the demo form need a browser; elsewhere they are not
				// rendered.
				if (OperatingSystem.IsBrowser())
				{
					__builder.OpenElement(65, "a");
					__builder.AddAttribute(66, "class", "btn btn-tertiary welcome__more");
					__builder.AddAttribute(67, "href", "info");
					__builder.AddContent(68, L["Login_LearnMore"]);
					__builder.OpenComponent<Icon>(70);
					__builder.AddComponentParameter(71, "Name", "chevron-right");
					__builder.AddComponentParameter(72, "Size", 18);
					__builder.CloseComponent();
					__builder.CloseElement();
				}

				__builder.OpenElement(73, "button");
				__builder.AddAttribute(74, "type", "button");
				__builder.AddAttribute(75, "class", "btn btn-primary btn-wide");
				__builder.AddAttribute(76, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SignIn));
				// Blazor omits the disabled attribute when the value is false.
				__builder.AddAttribute(77, "disabled", busy);
				__builder.AddContent(78, L["Login_Button"]);
				__builder.CloseElement();

				// A plain form post rather than an event handler, so the demo request is a full
				// page navigation.
				if (OperatingSystem.IsBrowser() && demoAvailable)
				{
					__builder.OpenElement(79, "form");
					__builder.AddAttribute(80, "method", "post");
					__builder.AddAttribute(81, "action", "demo");
					__builder.AddAttribute(82, "class", "welcome__demo");
					__builder.OpenElement(83, "input");
					__builder.AddAttribute(84, "type", "hidden");
					__builder.AddAttribute(85, "name", "lang");
					// Sends the two-letter code of the current UI culture, for example "ca" for
					// ca-ES.
					__builder.AddAttribute(86, "value", CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
					__builder.CloseElement();
					__builder.OpenElement(88, "button");
					__builder.AddAttribute(89, "type", "submit");
					__builder.AddAttribute(90, "class", "btn btn-secondary btn-wide");
					__builder.OpenComponent<Icon>(91);
					__builder.AddComponentParameter(92, "Name", "sparkles");
					__builder.AddComponentParameter(93, "Size", 18);
					__builder.CloseComponent();
					__builder.AddContent(94, L["Demo_Start"]);
					__builder.CloseElement();
					__builder.OpenElement(96, "span");
					__builder.AddAttribute(97, "class", "welcome__hint");
					__builder.AddContent(98, L["Demo_StartHint"]);
					__builder.CloseElement();
					__builder.CloseElement();
				}

				if (failed)
				{
					__builder.OpenElement(99, "p");
					__builder.AddAttribute(100, "class", "field-error welcome__error");
					__builder.AddAttribute(101, "role", "alert");
					__builder.AddContent(102, L["Common_Error"]);
					__builder.CloseElement();
				}

				__builder.OpenElement(103, "p");
				__builder.AddAttribute(104, "class", "welcome__hint");
				__builder.AddContent(105, L["Login_SignUpHint"]);
				__builder.CloseElement();
			}
			__builder.CloseElement();
		}
		__builder.CloseElement();

		__builder.OpenComponent<AppDownloads>(107);
		__builder.AddComponentParameter(108, "Id", "login-downloads");
		__builder.CloseComponent();

		__builder.OpenComponent<AppFooter>(110);
		__builder.CloseComponent();
	}
}
