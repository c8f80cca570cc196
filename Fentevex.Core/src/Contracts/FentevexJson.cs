using NodaTime.Serialization.SystemTextJson;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Fentevex.Core.Contracts;

/// <summary>Configures the <see cref="JsonSerializerOptions"/> used for the API JSON body: web
/// defaults (camelCase), enums as names, and NodaTime types via the NodaTime serializer.</summary>
public static class FentevexJson
{
    /// <summary>Adds the wire-format conventions to an existing options instance.</summary>
    public static JsonSerializerOptions Configure(JsonSerializerOptions options)
    {
        // Without this converter, enums such as ClientLogLevel and PeriodUnit would be written as
        // numbers; with it they travel as their names and are read back from names.
        options.Converters.Add(new JsonStringEnumConverter());
        // Instant, LocalDate and other NodaTime types need these converters; Tzdb resolves time
        // zone ids.
        options.ConfigureForNodaTime(NodaTime.DateTimeZoneProviders.Tzdb);
        return options;
    }

    /// <summary>A fresh options instance with web defaults.</summary>
    public static JsonSerializerOptions CreateOptions() => Configure(new(JsonSerializerDefaults.Web));
}
