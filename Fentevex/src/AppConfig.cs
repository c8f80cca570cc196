namespace Fentevex;

public static class AppConfig
{
    public const string EntraInstance = "https://YOUR-TENANT.ciamlogin.com/";
    public const string ClientId = "YOUR-CLIENT-ID";
    public const string ApiScope = "api://YOUR-API-APP-ID/data.readwrite";
    /// <summary>
    /// Keep this as "msal" followed by ClientId, the redirect scheme MSAL expects.
    /// </summary>
    public const string RedirectScheme = "msalYOUR-CLIENT-ID";

    public const string FirebaseAppId = "1:000000000000:android:0000000000000000000000";
    public const string FirebaseSenderId = "000000000000";
    public const string FirebaseProjectId = "fentevex";
    public const string FirebaseApiKey = "REPLACE-WITH-FIREBASE-API-KEY";

    /// <summary>
    /// The setting FENTEVEX_API_BASE_URL points the app at another server, such as one on this machine.
    /// </summary>
    public static readonly Uri ApiBaseUrl = new(Environment.GetEnvironmentVariable("FENTEVEX_API_BASE_URL") ?? "https://fentevex.example/");

    /// <summary>
    /// When true, MauiProgram registers the cookie-based developer login instead of MSAL; the setting
    /// FENTEVEX_DEV_LOGIN=true switches it on.
    /// </summary>
    public static readonly bool UseDevLogin = bool.TryParse(Environment.GetEnvironmentVariable("FENTEVEX_DEV_LOGIN"), out var on) && on;
}
