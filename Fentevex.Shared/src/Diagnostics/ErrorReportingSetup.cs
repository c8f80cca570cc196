using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;

namespace Fentevex.Shared.Diagnostics;

/// <summary>Registers the error reporter with the HttpClient already aimed at its host.</summary>
public static class ErrorReportingSetup
{
    public static IServiceCollection AddErrorReporting(
        this IServiceCollection services,
        Uri serverAddress,
        Func<ClientDescription> describe,
        IErrorReportStore? store = null)
    {
        // A dedicated HttpClient owned by the singleton, separate from the app's other clients.
        services.AddSingleton(sp => new ErrorReporter(
            new HttpClient
            {
                BaseAddress = serverAddress,
                // Bound each upload; FlushAsync retries later after a timeout.
                Timeout = TimeSpan.FromSeconds(30),
            },
            describe,
            sp.GetRequiredService<NodaTime.IClock>(),
            store ?? new NoErrorReportStore(),
            sp));

        // TryAddEnumerable keeps repeated calls from registering the logger provider twice.
        services.TryAddEnumerable(ServiceDescriptor
            .Singleton<ILoggerProvider, ErrorReportingLoggerProvider>());

        return services;
    }
}
