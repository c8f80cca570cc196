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

    public static readonly Uri ApiBaseUrl = new("https://fentevex.example/");

    /// <summary>
    /// When true, MauiProgram registers the cookie-based developer login instead of MSAL.
    /// </summary>
    public static readonly bool UseDevLogin = false;
}
