using Fentevex.Core.Contracts;

namespace Fentevex.Core.Diagnostics;

/// <summary>
/// The client-reported log codec: every field opt-in with a limit, the batch of at most 20 entries. The server truncates instead of rejecting — a log line must never fail on its size.
/// </summary>
public static class ClientLogRules
{
    /// <summary>The third outcome: the batch misses the limits and is dropped, never stored.</summary>
    public static bool IsAcceptable(ClientLogRequest? request)
    {
        // A null request, a missing client, an empty or oversized entry list, or any null entry
        // makes the whole batch unacceptable; single entries are never filtered out.
        return request?.Client is not null
            && request.Entries is { Count: > 0 and <= MaxEntriesPerRequest }
            && request.Entries.All(e => e is not null);
    }

    public const int MaxEntriesPerRequest = 20;
    /// <summary>
    /// 256 KiB, that is 262,144 bytes for the whole request.
    /// </summary>
    public const long MaxRequestBytes = 256 * 1_024;

    /// <summary>Short opt-in strings: platform, versions, device, culture, session id.</summary>
    public const int MaxShortText = 100;

    /// <summary>Category and exception type — names, not prose.</summary>
    public const int MaxCategory = 200;

    /// <summary>The message line: a line, not a paragraph.</summary>
    public const int MaxMessage = 2000;

    /// <summary>Stack trace and other complete texts — the only long field.</summary>
    public const int MaxException = 16_000;

    /// <summary>The page the user was on, as the client reports the route.</summary>
    public const int MaxPage = 300;

    public static readonly IReadOnlyList<string> Platforms = ["Android", "iOS", "Windows", "Web"];

    private const string Ellipsis = "…";

    /// <summary>Anything outside the vocabulary becomes Other: the platform is free text on the wire and must not decide anything.</summary>
    public static string Platform(string? value)
        => Platforms.FirstOrDefault(p => string.Equals(p, value?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? "Other";

    /// <summary>The opt-in client fields, each limited; the identity is mandatory.</summary>
    public static ClientInfo Clean(ClientInfo client) => new(
        Line(client.Platform, MaxShortText) ?? "unknown",
        Line(client.AppVersion, MaxShortText) ?? "unknown",
        Line(client.OsVersion, MaxShortText),
        Line(client.Device, MaxShortText),
        Line(client.Culture, MaxShortText),
        Line(client.InstallationId, MaxShortText) ?? "unknown",
        Line(client.SessionId, MaxShortText) ?? "unknown");

    /// <summary>An entry with every opt-in field limited — the server truncates, it never rejects.</summary>
    public static ClientLogEntry Clean(ClientLogEntry entry) => entry with
    {
        Level = Enum.IsDefined(entry.Level) ? entry.Level : ClientLogLevel.Error,
        Category = Line(entry.Category, MaxCategory) ?? "unknown",
        Message = Line(entry.Message, MaxMessage) ?? "(no message)",
        ExceptionType = Line(entry.ExceptionType, MaxCategory),
        Exception = Block(entry.Exception, MaxException),
        Page = Line(entry.Page, MaxPage),
        Count = Math.Max(1, entry.Count),
    };

    /// <summary>
    /// The grouping signature: level, category, exception type, first line of the message, first stack frame — never the raw message, which carries timestamps and names.
    /// </summary>
    public static string Signature(ClientLogEntry entry)
        => string.Join('|',
            entry.Level,
            entry.Category,
            entry.ExceptionType,
            FirstLine(entry.Message),
            FirstStackFrame(entry.Exception));

    /// <summary>Collapses control characters to spaces, cuts at the limit.</summary>
    public static string? Line(string? value, int maxLength)
    {
        // Whitespace-only input counts as absent, so Clean's fallbacks such as "unknown" take
        // over.
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Early exit: the sanitised head ending at maxLength + 1 characters is all Truncate reads.
        var builder = new System.Text.StringBuilder(Math.Min(value.Length, maxLength + 1));
        foreach (var c in value)
        {
            builder.Append(char.IsControl(c) ? ' ' : c);
            if (builder.Length > maxLength)
            {
                break;
            }
        }

        // Trimming comes before Truncate, so trailing spaces left by replaced control characters
        // do not count toward the limit.
        return Truncate(builder.ToString().Trim(), maxLength);
    }

    /// <summary>Whole texts keep their lines — the stack trace is the point. \r\n collapses to one \n, the rest stays printable.</summary>
    public static string? Block(string? value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Early exit: the sanitised head ending at maxLength + 1 characters is all Truncate reads.
        var builder = new System.Text.StringBuilder(Math.Min(value.Length, maxLength + 1));
        // The loop stops once the builder holds maxLength + 1 characters, which is just enough for
        // Truncate to see that the text was over the limit.
        for (var i = 0; i < value.Length && builder.Length <= maxLength; i++)
        {
            var c = value[i];
            // A lone \r becomes \n, and the \r of a \r\n pair is dropped so the following \n
            // stands alone.
            if (c == '\r')
            {
                if (i + 1 >= value.Length || value[i + 1] != '\n')
                {
                    builder.Append('\n');
                }

                continue;
            }

            // Tabs and newlines are kept; every other control character is dropped rather than
            // replaced with a space, unlike Line.
            if (c == '\t' || c == '\n' || !char.IsControl(c))
            {
                builder.Append(c);
            }
        }

        return Truncate(builder.ToString().TrimEnd(), maxLength);
    }

    /// <summary>
    /// The result is exactly maxLength long including the ellipsis; with 2000, the first 1999
    /// characters are kept and "…" is appended. A maxLength below 1 would make the slice length
    /// negative.
    /// </summary>
    private static string Truncate(string value, int maxLength) => value.Length <= maxLength ? value : value[..(maxLength - Ellipsis.Length)] + Ellipsis;

    private static string FirstLine(string? value) => value?.Split('\n', 2)[0].Trim() ?? string.Empty;

    /// <summary>
    /// Only lines starting with "at " after trimming count as frames, so a trace without such lines
    /// adds an empty part to the signature.
    /// </summary>
    private static string FirstStackFrame(string? exception) => exception?.Split('\n').Select(line => line.Trim()).FirstOrDefault(line => line.StartsWith("at ", StringComparison.Ordinal)) ?? string.Empty;
}
