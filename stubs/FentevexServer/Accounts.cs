// Part of the stand-in for the Fentevex web API (see Program.cs): the accounts' data in memory, the sync
// rules, and the problem answers.
using System.Diagnostics;
using System.Security.Claims;
using Fentevex.Core.Contracts;
using Fentevex.Core.Metering;
using Fentevex.Core.Validation;
using NodaTime;

namespace FentevexServer;

/// <summary>A row as kept, with the position of its last change.</summary>
public sealed record Kept<T>(T Row, long Position);

public sealed record Device(string Address, DeviceResponse Response);

/// <summary>One account's data.</summary>
public sealed class AccountData
{
    public Dictionary<Guid, Kept<CategoryDto>> Categories { get; } = [];

    public Dictionary<Guid, Kept<EntryDto>> Entries { get; } = [];

    public List<Device> Devices { get; } = [];

    public List<FeedbackRequest> Feedback { get; } = [];

    public ProfileResponse Profile { get; set; } = new("UTC", "system", "system", false, false);

    public CategoryDto? Category(Guid id) => Categories.TryGetValue(id, out var c) && !c.Row.IsDeleted ? c.Row : null;

    public IEnumerable<EntryDto> EntriesOf(Guid categoryId) =>
        Entries.Values.Select(e => e.Row).Where(e => e.CategoryId == categoryId && !e.IsDeleted);
}

public sealed class Accounts(IClock clock)
{
    /// <summary>The developer login's account.</summary>
    public const string DeveloperId = "8d3c2a4e-0f57-4d1b-9a63-5b1e2c7f9d01";

    /// <summary>Rows a sync answer carries at most; the rest follow with hasMore.</summary>
    public const int PageSize = 500;

    private readonly object gate = new();
    private readonly Dictionary<string, AccountData> accounts = [];
    /// <summary>Every category and entry id, and the account it belongs to.</summary>
    private readonly Dictionary<Guid, string> owners = [];
    private long position;

    public List<(ClientInfo Client, ClientLogEntry Entry)> ClientLogs { get; } = [];

    public static string IdOf(ClaimsPrincipal user) => user.FindFirstValue(ClaimTypes.NameIdentifier)!;

    public AccountData Of(string id)
    {
        lock (gate)
        {
            return accounts.TryGetValue(id, out var data) ? data : accounts[id] = new AccountData();
        }
    }

    public void Delete(string id)
    {
        lock (gate)
        {
            if (accounts.Remove(id, out var data))
            {
                foreach (var key in data.Categories.Keys.Concat(data.Entries.Keys))
                    owners.Remove(key);
            }
        }
    }

    /// <summary>
    /// Applies the client's changes, categories before entries, then answers the account's rows changed
    /// after <see cref="SyncRequest.Since"/>. A row of another account, of a missing category, or older
    /// than the one kept is refused; a refused row that is kept here travels back with the answer. Rows
    /// that fail their validator refuse the whole request with their field errors.
    /// </summary>
    public SyncResponse Sync(string id, SyncRequest request)
    {
        if (request.Categories.Count + request.Entries.Count > 2 * MeteringRules.MaxChangesPerSync)
            throw new ValidationException([new("Changes", ValidationCodes.TooMany)]);

        lock (gate)
        {
            var data = Of(id);
            var rejected = new List<Guid>();
            var echoed = new HashSet<Guid>();

            var errors = request.Categories.Where(c => !c.IsDeleted)
                .SelectMany(c => CategoryValidator.Validate(c).Select(e => new ValidationError($"Categories[{c.Id}].{e.Field}", e.Code)))
                .ToList();
            foreach (var entry in request.Entries.Where(e => !e.IsDeleted))
            {
                var category = request.Categories.FirstOrDefault(c => c.Id == entry.CategoryId && !c.IsDeleted) ?? data.Category(entry.CategoryId);
                if (category is not null)
                    errors.AddRange(EntryValidator.Validate(entry, category).Select(e => new ValidationError($"Entries[{entry.Id}].{e.Field}", e.Code)));
            }

            ValidationException.ThrowIfAny(errors);

            foreach (var category in request.Categories)
            {
                if (!Owns(id, category.Id))
                {
                    rejected.Add(category.Id);
                }
                else if (data.Categories.TryGetValue(category.Id, out var kept) && kept.Row.ModifiedAt > category.ModifiedAt)
                {
                    rejected.Add(category.Id);
                    echoed.Add(category.Id);
                }
                else
                {
                    data.Categories[category.Id] = new(category with { Version = (kept?.Row.Version ?? 0) + 1 }, ++position);
                    owners[category.Id] = id;
                    if (category.IsDeleted)
                    {
                        foreach (var entry in data.Entries.Values.Where(e => e.Row.CategoryId == category.Id && !e.Row.IsDeleted).ToList())
                            data.Entries[entry.Row.Id] = new(entry.Row with { IsDeleted = true, Comment = "", Values = [] }, ++position);
                    }
                }
            }

            foreach (var entry in request.Entries)
            {
                if (!Owns(id, entry.Id) || (!entry.IsDeleted && data.Category(entry.CategoryId) is null))
                {
                    rejected.Add(entry.Id);
                }
                else if (data.Entries.TryGetValue(entry.Id, out var kept) && kept.Row.ModifiedAt > entry.ModifiedAt)
                {
                    rejected.Add(entry.Id);
                    echoed.Add(entry.Id);
                }
                else
                {
                    data.Entries[entry.Id] = new(entry with { Version = (kept?.Row.Version ?? 0) + 1 }, ++position);
                    owners[entry.Id] = id;
                }
            }

            var changed = data.Categories.Values.Select(c => (c.Position, Category: (CategoryDto?)c.Row, Entry: (EntryDto?)null))
                .Concat(data.Entries.Values.Select(e => (e.Position, Category: (CategoryDto?)null, Entry: (EntryDto?)e.Row)))
                .Where(r => r.Position > request.Since)
                .OrderBy(r => r.Position)
                .ToList();
            var page = changed.Take(PageSize).ToList();

            var categories = page.Select(r => r.Category).OfType<CategoryDto>().ToList();
            var entries = page.Select(r => r.Entry).OfType<EntryDto>().ToList();
            categories.AddRange(echoed.Where(data.Categories.ContainsKey).Select(e => data.Categories[e].Row).Where(c => !categories.Contains(c)));
            entries.AddRange(echoed.Where(data.Entries.ContainsKey).Select(e => data.Entries[e].Row).Where(e => !entries.Contains(e)));

            return new SyncResponse(page.Count > 0 ? page[^1].Position : request.Since, changed.Count > page.Count, categories, entries, rejected);
        }
    }

    /// <summary>An id is the account's own when it is new or already the account's.</summary>
    private bool Owns(string account, Guid id) => !owners.TryGetValue(id, out var owner) || owner == account;
}

/// <summary>A request refused by a validator, with its field errors.</summary>
public sealed class ValidationException(IReadOnlyList<ValidationError> errors) : Exception("The request is not valid.")
{
    public IReadOnlyList<ValidationError> Errors { get; } = errors;

    public static void ThrowIfAny(IReadOnlyList<ValidationError> errors)
    {
        if (errors.Count > 0)
            throw new ValidationException(errors);
    }
}

/// <summary>Errors as problem JSON: a code, the trace id, and the field errors with their codes.</summary>
public static class Problem
{
    public static Task Write(HttpContext context, int status, string code, IReadOnlyList<ValidationError>? errors = null)
    {
        context.Response.StatusCode = status;
        return context.Response.WriteAsJsonAsync(new
        {
            title = code,
            status,
            code,
            traceId = Activity.Current?.Id ?? context.TraceIdentifier,
            errors = (errors ?? []).GroupBy(e => e.Field).ToDictionary(g => g.Key, g => g.Select(e => e.Code).ToArray()),
        }, (System.Text.Json.JsonSerializerOptions?)null, "application/problem+json");
    }

    public static async ValueTask<object?> Filter(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        try
        {
            return await next(context);
        }
        catch (ValidationException invalid)
        {
            await Write(context.HttpContext, StatusCodes.Status400BadRequest, "validation_failed", invalid.Errors);
            return Results.Empty;
        }
    }
}
