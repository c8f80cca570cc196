// Stand-in for the Fentevex web API, which cannot be had here. It does the API's work for real, in
// memory and per account, for the endpoints the app calls: the developer login as a cookie session,
// sync, the category workbook, the account export and deletion, profile, devices, push configuration
// (not configured here), feedback, the version answer from this server's settings and its downloads, and
// client logs. It uses the contracts and validators of Fentevex.Core and the same wire format.
//
//   dotnet run --project stubs/FentevexServer -- --urls http://127.0.0.1:5100
using System.Security.Claims;
using Fentevex.Core.Contracts;
using Fentevex.Core.Diagnostics;
using Fentevex.Core.Export;
using Fentevex.Core.Metering;
using Fentevex.Core.Validation;
using FentevexServer;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.Extensions.FileProviders;
using MiniExcelLibs;
using NodaTime;

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(o => FentevexJson.Configure(o.SerializerOptions));
builder.Services.AddSingleton<Accounts>();
builder.Services.AddSingleton<IClock>(NodaTime.SystemClock.Instance);
builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme).AddCookie(o =>
{
    o.Cookie.Name = "fentevex";
    o.Events.OnRedirectToLogin = c => { c.Response.StatusCode = StatusCodes.Status401Unauthorized; return Task.CompletedTask; };
    o.Events.OnRedirectToAccessDenied = c => { c.Response.StatusCode = StatusCodes.Status403Forbidden; return Task.CompletedTask; };
});
builder.Services.AddAuthorization();

var app = builder.Build();
app.UseAuthentication();
app.UseAuthorization();

// An unsafe request must say it comes from the app: a cross-site form cannot set this header.
app.Use(async (context, next) =>
{
    if (!HttpMethods.IsGet(context.Request.Method) && !HttpMethods.IsHead(context.Request.Method)
        && context.Request.Headers["X-Requested-With"] != "Fentevex")
    {
        await Problem.Write(context, StatusCodes.Status400BadRequest, "missing_request_header");
        return;
    }

    await next(context);
});

var account = app.MapGroup("").RequireAuthorization();

app.MapGet("auth/dev-login", async (HttpContext context) =>
{
    var identity = new ClaimsIdentity(
        [new(ClaimTypes.NameIdentifier, Accounts.DeveloperId), new(ClaimTypes.Name, "Developer"), new(ClaimTypes.Email, "developer@fentevex.test")],
        CookieAuthenticationDefaults.AuthenticationScheme);
    await context.SignInAsync(new ClaimsPrincipal(identity));
    return Results.Ok();
});

app.MapGet("api/auth/me", (ClaimsPrincipal user) => user.Identity?.IsAuthenticated == true
    ? new MeResponse(true, user.FindFirstValue(ClaimTypes.Name) ?? "", user.FindFirstValue(ClaimTypes.Email) ?? "", Accounts.IdOf(user))
    : new MeResponse(false, "", ""));

app.MapPost("api/auth/logout", async (HttpContext context) =>
{
    await context.SignOutAsync();
    return new LogoutResponse("/");
});

account.MapPost("api/v1/sync", (SyncRequest request, ClaimsPrincipal user, Accounts accounts) =>
    accounts.Sync(Accounts.IdOf(user), request)).AddEndpointFilter(Problem.Filter);

account.MapGet("api/v1/categories/{id:guid}/export.xlsx", (Guid id, ClaimsPrincipal user, Accounts accounts) =>
{
    var data = accounts.Of(Accounts.IdOf(user));
    if (data.Category(id) is not { } category)
        return Results.NotFound();

    var rows = data.EntriesOf(id).OrderBy(e => e.Timestamp).Select(entry =>
    {
        var row = new Dictionary<string, object?>
        {
            ["Date"] = entry.Timestamp.Date.ToDateTimeUnspecified(),
            ["Time"] = entry.Timestamp.TimeOfDay.ToString("HH:mm", null),
        };
        foreach (var field in category.Fields)
            row[string.IsNullOrWhiteSpace(field.Unit) ? field.Name : $"{field.Name} ({field.Unit})"] = entry.ValueOf(field.Id);
        row["Comment"] = entry.Comment;
        return row;
    }).ToList();

    var workbook = new MemoryStream();
    workbook.SaveAs(rows.Count > 0 ? rows : [new Dictionary<string, object?> { ["Date"] = null }]);
    return Results.File(workbook.ToArray(), "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", CsvExporter.FileName(category, "xlsx"));
});

account.MapPost("api/v1/feedback", (FeedbackRequest request, ClaimsPrincipal user, Accounts accounts) =>
{
    var length = request.Message?.Trim().Length ?? 0;
    if (length == 0 || length > MeteringRules.FeedbackMaxLength || !Enum.IsDefined(request.Kind))
        throw new ValidationException([new("Message", length == 0 ? ValidationCodes.Required : length > MeteringRules.FeedbackMaxLength ? ValidationCodes.TooLong : ValidationCodes.Invalid)]);

    accounts.Of(Accounts.IdOf(user)).Feedback.Add(request);
    return Results.NoContent();
}).AddEndpointFilter(Problem.Filter);

account.MapGet("api/v1/profile", (ClaimsPrincipal user, Accounts accounts) => accounts.Of(Accounts.IdOf(user)).Profile);

account.MapPut("api/v1/profile", (ProfileRequest request, ClaimsPrincipal user, Accounts accounts) =>
{
    var data = accounts.Of(Accounts.IdOf(user));
    var merged = new ProfileRequest(request.TimeZoneId ?? data.Profile.TimeZoneId, request.Language ?? data.Profile.Language,
        request.Theme ?? data.Profile.Theme, request.PushEnabled, request.ShowCategoryNameInPush);
    ValidationException.ThrowIfAny(ProfileValidator.Validate(merged, DateTimeZoneProviders.Tzdb));
    data.Profile = new ProfileResponse(merged.TimeZoneId!, merged.Language!, merged.Theme!, merged.PushEnabled, merged.ShowCategoryNameInPush);
    return data.Profile;
}).AddEndpointFilter(Problem.Filter);

account.MapGet("api/v1/devices", (ClaimsPrincipal user, Accounts accounts) => accounts.Of(Accounts.IdOf(user)).Devices.Select(d => d.Response).ToList());

account.MapPost("api/v1/devices", (DeviceRequest request, ClaimsPrincipal user, Accounts accounts, IClock clock) =>
{
    ValidationException.ThrowIfAny(DeviceValidator.Validate(request));
    var data = accounts.Of(Accounts.IdOf(user));
    var address = request.Token ?? request.WebPush!.Endpoint;
    data.Devices.RemoveAll(d => d.Address == address);
    if (data.Devices.Count >= MeteringRules.MaxDevicesPerUser)
        throw new ValidationException([new("Devices", ValidationCodes.TooMany)]);

    var device = new Device(address, new DeviceResponse(Guid.NewGuid(), request.Platform, request.Name, clock.GetCurrentInstant()));
    data.Devices.Add(device);
    return device.Response;
}).AddEndpointFilter(Problem.Filter);

account.MapDelete("api/v1/devices/{id:guid}", (Guid id, ClaimsPrincipal user, Accounts accounts) =>
    accounts.Of(Accounts.IdOf(user)).Devices.RemoveAll(d => d.Response.Id == id) > 0 ? Results.NoContent() : Results.NotFound());

// No push service is configured here, so a test message reaches no device.
account.MapPost("api/v1/devices/test", (ClaimsPrincipal user, Accounts accounts) =>
    new TestPushResponse(0, accounts.Of(Accounts.IdOf(user)).Devices.Count));

account.MapGet("api/v1/push/config", () => new PushConfigResponse(null));

account.MapGet("api/v1/account/export", (ClaimsPrincipal user, Accounts accounts, IClock clock) =>
{
    var data = accounts.Of(Accounts.IdOf(user));
    return new AccountExport(data.Profile, data.Categories.Values.Where(c => !c.Row.IsDeleted).Select(c => c.Row).ToList(),
        data.Entries.Values.Where(e => !e.Row.IsDeleted).Select(e => e.Row).ToList(), data.Devices.Select(d => d.Response).ToList(),
        clock.GetCurrentInstant());
});

account.MapDelete("api/v1/account", (ClaimsPrincipal user, Accounts accounts) =>
{
    accounts.Delete(Accounts.IdOf(user));
    return Results.NoContent();
});

app.MapGet("api/version", (Microsoft.Extensions.Configuration.IConfiguration configuration) =>
{
    AppRelease? Release(string platform) =>
        configuration.GetSection($"Releases:{platform}") is { } section && section["Version"] is { } version
            ? new AppRelease(version, section.GetValue<int>("Build"), section["DownloadUrl"], section.GetValue<long?>("Size"))
            : null;
    return new VersionResponse(Release("Web"), Release("Android"), Release("Windows"));
});

// The release files the version answer points at.
var downloads = Path.GetFullPath(app.Configuration["Downloads"] ?? "downloads", app.Environment.ContentRootPath);
Directory.CreateDirectory(downloads);
app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(downloads),
    RequestPath = "/downloads",
    ServeUnknownFileTypes = true,
});

app.MapPost("api/diagnostics/client-logs", async (HttpContext context, Accounts accounts, ILogger<Accounts> log) =>
{
    if (context.Request.ContentLength > ClientLogRules.MaxRequestBytes)
        return Results.StatusCode(StatusCodes.Status413PayloadTooLarge);

    var request = await context.Request.ReadFromJsonAsync<ClientLogRequest>(FentevexJson.CreateOptions());
    if (!ClientLogRules.IsAcceptable(request))
        return Results.BadRequest();

    var client = ClientLogRules.Clean(request!.Client) with { Platform = ClientLogRules.Platform(request.Client.Platform) };
    var entries = request.Entries.Select(ClientLogRules.Clean).ToList();
    lock (accounts.ClientLogs)
        accounts.ClientLogs.AddRange(entries.Select(e => (client, e)));
    foreach (var entry in entries)
        log.LogInformation("Client log from {Platform} {Version}: {Level} {Category}: {Message}", client.Platform, client.AppVersion, entry.Level, entry.Category, entry.Message);
    return Results.Accepted();
});

app.Run();

public partial class Program;
