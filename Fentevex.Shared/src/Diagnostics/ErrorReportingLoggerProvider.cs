/*
 * Bridges Microsoft.Extensions.Logging to ErrorReporter. Each logger computes its category's
 * minimum level once, filters records against it, and forwards the rest through Report with a
 * mapped level.
 */
using Microsoft.Extensions.Logging;
using Fentevex.Core.Contracts;

namespace Fentevex.Shared.Diagnostics;

/// <summary>
/// Forwards logger output to the error reporter: warnings and above from Fentevex
/// categories, errors and above from other categories except HTTP client logging.
/// </summary>
public sealed class ErrorReportingLoggerProvider(ErrorReporter reporter) : ILoggerProvider
{
    public ILogger CreateLogger(string categoryName) => new ErrorReportingLogger(categoryName, reporter);

    public void Dispose()
    {
    }

    /// <summary>Low level noise stays on the diagnostic device, not the product transport.</summary>
    internal static LogLevel MinimumLevel(string category) => category switch
    {
        var _ when category == "Fentevex" || category.StartsWith("Fentevex.", StringComparison.Ordinal) => LogLevel.Warning,
        var _ when category.StartsWith("System.Net.Http", StringComparison.Ordinal) => LogLevel.None,
        var _ => LogLevel.Error,
    };

    private sealed class ErrorReportingLogger(string category, ErrorReporter reporter) : ILogger
    {
        /// <summary>
        /// For example, "Fentevex.Sync" gives Warning, "FentevexApp" gives Error because it lacks
        /// the dot, and "System.Net.Http.HttpClient" gives None.
        /// </summary>
        private readonly LogLevel minimum = MinimumLevel(category);

        /// <summary>
        /// Scopes are not supported, so scope state never reaches the reports.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// None is the highest LogLevel, so a None minimum rejects every record.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None && logLevel >= minimum;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
            {
                return;
            }

            string message = formatter(state, exception);
            // When the formatter output is blank or just the exception text, only the exception
            // message is used. The full text still travels separately through Report's exception
            // argument.
            if (exception is not null && (string.IsNullOrWhiteSpace(message) || message == exception.ToString()))
            {
                message = exception.Message;
            }

            // Only Warning, Error and Critical pass the filter, because every minimum is at least
            // Warning.
            reporter.Report(logLevel switch
            {
                LogLevel.Warning => ClientLogLevel.Warning,
                LogLevel.Critical => ClientLogLevel.Critical,
                var _ => ClientLogLevel.Error,
            }, category, message, exception);
        }
    }
}
