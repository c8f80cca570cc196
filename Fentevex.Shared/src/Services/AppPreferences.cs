using System.Globalization;
using Microsoft.JSInterop;
using Fentevex.Core.Validation;
using NodaTime;

namespace Fentevex.Shared.Services;

/// <summary>
/// The person's preferences: language, appearance, and time zone. They live in local storage (the
/// browser's one on the web) and apply right away, which makes the app work the same way offline and
/// costs no request on launch.
/// </summary>
public sealed class AppPreferences(
  IPreferenceStorage storage,
  IJSRuntime js,
  ThemeState themeState)
{
  /// <summary>The choice that follows the device's time zone, and the device's setting.</summary>
  public const string Automatic = "auto";

  /// <summary>
  /// The stored values are the setting names: "system", a language code, a theme, "auto" or a zone
  /// id.
  /// </summary>
  private const string LanguageKey = "fentevex.language";
  /// <summary>The localization store's own key for the application culture in web storage.</summary>
  public const string LanguageStorageKey = LanguageKey;
  private const string ThemeKey = "fentevex.theme";
  private const string TimeZoneKey = "fentevex.timezone";

  private bool loaded;
  /// <summary>
  /// Static, so the device culture survives across scopes and is captured before any named culture
  /// replaces it.
  /// </summary>
  private static CultureInfo? systemCulture;

  public string Language { get; private set; } = "system";
  public string Theme { get; private set; } = "system";
  public string TimeZoneSetting { get; private set; } = Automatic;

  /// <summary>Whether a preference was previously stored on this device.</summary>
  public bool HasStoredValues { get; private set; }

  /// <summary>Raised after a change to the local preferences is applied.</summary>
  public event Action? Changed;

  /// <summary>The device's own zone.</summary>
  public static DateTimeZone DeviceTimeZone => DateTimeZoneProviders.Tzdb.GetSystemDefault();

  /// <summary>The zone in effect: the device's own for the automatic choice, otherwise the stored zone.</summary>
  public DateTimeZone TimeZone =>
    TimeZoneSetting == Automatic ? DeviceTimeZone

    // A choice no longer known is kept until replaced rather than lost
    : DateTimeZoneProviders.Tzdb.GetZoneOrNull(TimeZoneSetting) is { } zone ? zone
    : DeviceTimeZone;

  public async Task LoadAsync()
  {
    // Loaded once per instance; later calls keep the values in memory, including those saved
    // since.
    if (loaded) return;

    var language = await storage.GetAsync(LanguageKey);
    var theme = await storage.GetAsync(ThemeKey);
    var timeZone = await storage.GetAsync(TimeZoneKey);

    // True if any key is present, even when its value is later rejected.
    HasStoredValues = language is not null || theme is not null || timeZone is not null;

    Language = language is not null && ProfileRules.Languages.Contains(language) ? language : "system";
    Theme = theme is not null && ProfileRules.Themes.Contains(theme) ? theme : "system";
    // An unknown zone id falls back to automatic here, while the zone property keeps one that
    // stops resolving.
    TimeZoneSetting = timeZone is not null && (timeZone == Automatic || DateTimeZoneProviders.Tzdb.GetZoneOrNull(timeZone) is not null) ? timeZone : Automatic;

    loaded = true;
    await ApplyThemeAsync();
  }

  /// <returns><c>true</c> when the language changed, so that the user interface must be re-rendered.</returns>
  public async Task<bool> SaveAsync(string language, string theme, string timeZoneSetting)
  {
    // Compared before assignment; theme or zone changes alone never need a re-render.
    var languageChanged = language != Language;

    Language = language;
    Theme = theme;
    TimeZoneSetting = timeZoneSetting;

    // Values are stored as given without the checks LoadAsync applies; a bad value is dropped on
    // the next load.
    await storage.SetAsync(LanguageKey, language);
    await storage.SetAsync(ThemeKey, theme);
    await storage.SetAsync(TimeZoneKey, timeZoneSetting);
    HasStoredValues = true;

    await ApplyThemeAsync();
    Changed?.Invoke();

    return languageChanged;
  }

  /// <summary>
  /// The culture a stored <see cref="Language"/> names, so that the application culture can follow it;
  /// <c>null</c> names nothing, and the culture of the device then applies. The language carries the
  /// region, because the two of them must not disagree.
  /// </summary>
  public static CultureInfo? CultureFor(string language) => language switch
  {
    "de" => CultureInfo.GetCultureInfo("de-DE"),
    "en" => CultureInfo.GetCultureInfo("en-US"),
    _ => null
  };

  /// <summary>
  /// Makes <paramref name="language"/> the culture of the whole process, so that everything that reads
  /// the application culture - formatting, and message lookups without a culture of their own - uses it.
  /// </summary>
  public static void ApplyCulture(string language)
  {
    // The culture of the device, captured once, so that it can be put back when no language is named
    systemCulture ??= CultureInfo.CurrentUICulture;

    // Any other language, including "system", restores the captured device culture.
    var culture = CultureFor(language) ?? systemCulture;

    // Sets the defaults for threads started later as well as the current thread, since async
    // continuations may run elsewhere.
    CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = culture;
    CultureInfo.CurrentCulture = culture;
    CultureInfo.CurrentUICulture = culture;
  }

  private async Task ApplyThemeAsync()
  {
    try
    {
      // Imported per call and disposed right after, so no module reference outlives the page.
      await using var module = await js.InvokeAsync<IJSObjectReference>("import", "./_content/Fentevex.Shared/js/app.js");
      var dark = await module.InvokeAsync<bool>("applyTheme", Theme, CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
      // The script reports the theme it applied, which the shared state passes on to components.
      themeState.Set(dark);
    }
    catch (Exception ex) when (ex is JSException or JSDisconnectedException)
    {
    }
  }
}
