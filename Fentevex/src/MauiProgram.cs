using System.Net;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.LifecycleEvents;
using Fentevex.Services;
using Fentevex.Shared.Diagnostics;
using Fentevex.Shared.Services;

namespace Fentevex;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .ConfigureLifecycleEvents(events =>
            {
#if WINDOWS
                events.AddWindows(windows => windows.OnLaunched((application, args) =>
                {
                    application.UnhandledException += (sender, e) =>
                    {
                        var platformApp = IPlatformApplication.Current;
                        if (platformApp is null)
                        {
                            return;
                        }

                        platformApp.Services.GetService<ErrorReporter>()?.ReportCrash(e.Exception);
                    };
                }));
#endif
            });

        builder.Services.AddMauiBlazorWebView();
        SharedSetup.AddFentevexUi(builder.Services);

        builder.Services.AddSingleton<IPreferenceStorage, MauiPreferenceStorage>();
        builder.Services.AddSingleton<ILocalStore, FileLocalStore>();
        builder.Services.AddSingleton<IFileSaver, ShareFileSaver>();
        builder.Services.AddSingleton<IShareService, MauiShareService>();
        builder.Services.AddSingleton<IPlatformInfo, MauiPlatformInfo>();

        ErrorReportingSetup.AddErrorReporting(builder.Services, AppConfig.ApiBaseUrl, DescribeDevice, new FileErrorReportStore());

        AppPreferences.ApplyCulture(Preferences.Default.Get<string?>(AppPreferences.LanguageStorageKey, null));

        builder.Services.AddSingleton<IPushService, UnsupportedPushService>();

        if (AppConfig.UseDevLogin)
        {
            var handler = new HttpClientHandler { CookieContainer = new CookieContainer() };
            var http = new HttpClient(new AntiForgeryHeaderHandler(handler)) { BaseAddress = AppConfig.ApiBaseUrl };
            builder.Services.AddSingleton(new FentevexApiClient(http));
            builder.Services.AddSingleton<IAccountService>(sp =>
                new DevLoginAccountService(http, sp.GetRequiredService<FentevexApiClient>()));
        }
        else
        {
            builder.Services.AddSingleton<MsalAccountService>();
            builder.Services.AddSingleton<IAccountService>(sp => sp.GetRequiredService<MsalAccountService>());
            builder.Services.AddSingleton<IAccessTokenProvider>(sp => sp.GetRequiredService<MsalAccountService>());
            builder.Services.AddSingleton(sp => new FentevexApiClient(
                new HttpClient(new BearerTokenHandler(sp.GetRequiredService<IAccessTokenProvider>(), new HttpClientHandler()))
                {
                    BaseAddress = AppConfig.ApiBaseUrl
                }));
        }

        builder.Services.AddSingleton(new ReleaseClient(new HttpClient { BaseAddress = AppConfig.ApiBaseUrl }));
        builder.Services.AddSingleton<IAppUpdater, MauiAppUpdater>();

        builder.Services.AddSingleton<AccountAuthenticationStateProvider>();
        builder.Services.AddSingleton<AuthenticationStateProvider>(sp => sp.GetRequiredService<AccountAuthenticationStateProvider>());
        builder.Services.AddAuthorizationCore();
        builder.Services.AddCascadingAuthenticationState();

        var app = builder.Build();
        app.Services.GetRequiredService<ErrorReporter>().Start();
        return app;
    }

    private static ClientDescription DescribeDevice()
    {
        var device = DeviceInfo.Current;
        var platform = OperatingSystem.IsAndroid() ? "Android"
            : OperatingSystem.IsIOS() ? "iOS"
            : OperatingSystem.IsWindows() ? "Windows"
            : device.Platform.ToString();
        return new ClientDescription(platform, device.VersionString, (device.Manufacturer + " " + device.Model).Trim());
    }
}
