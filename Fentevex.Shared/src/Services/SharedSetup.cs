using System.ComponentModel.DataAnnotations;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Fentevex.Shared.Localization;
using NodaTime;
using Syncfusion.Blazor;

namespace Fentevex.Shared.Services;

/// <summary>
/// What the host configurations share: the user interface framework, localization, and the services.
/// </summary>
public static class SharedSetup
{
  /// <summary>Registers the Syncfusion license key, when the build was given one.</summary>
  public static void RegisterSyncfusionLicense()
  {
    // Read from assembly metadata written at build, so the key never has to live in source.
    var key = typeof(SharedSetup).Assembly.GetCustomAttributes<System.Reflection.AssemblyMetadataAttribute>()
      .FirstOrDefault(a => a.Key == "SyncfusionLicenseKey")?.Value;
    // Without a key the components still run, unlicensed.
    if (!string.IsNullOrWhiteSpace(key))
      Syncfusion.Licensing.SyncfusionLicenseProvider.RegisterLicense(key);
  }

  /// <summary>
  /// Registers everything the shared screens resolve; each host calls this once.
  /// </summary>
  public static IServiceCollection AddFentevexUi(this IServiceCollection services)
  {
    // Registered before the components are added, so licensing is in place before any renders.
    RegisterSyncfusionLicense();

    services.AddSyncfusionBlazor();
    services.AddLocalization();

    // The time, in tests replaced by one that is not the moving present
    services.AddSingleton<IClock>(SystemClock.Instance);

    // Requests from active components to switch to another screen
    services.AddSingleton<NavigationRequests>();

    // The local preferences are per tab in the web host (per installation natively)
    services.AddSingleton<ThemeState>();
    // Scoped so each web tab or circuit has its own preferences, while the data and sync services
    // below are shared.
    services.AddScoped<AppPreferences>();
    services.AddSingleton<DataStore>();
    services.AddSingleton<SyncService>();
    // Scoped like the preferences it reads for the time zone; a singleton could not depend on a
    // scoped service.
    services.AddScoped<FentevexSession>();
    services.AddSingleton<UpdateMonitor>();

    return services;
  }
}
