/*
 * Pins the pure rules of the core library: reminder timing, the validators for categories,
 * entries, profiles and devices, the push endpoint policy, CSV export, app version ordering,
 * client log cleaning, demo data and templates. Each test builds its inputs with Make or by hand
 * and compares the output, often as "Field:Code" strings, so the path and the reason are checked
 * together. Lists are compared in order, so the order in which a validator reports errors is also
 * held by these tests.
 */
using System.Globalization;
using Fentevex.Core.Contracts;
using Fentevex.Core.Demo;
using Fentevex.Core.Diagnostics;
using Fentevex.Core.Export;
using Fentevex.Core.Metering;
using Fentevex.Core.Validation;
using Fentevex.Core.Versioning;
using NodaTime;

namespace Fentevex.Tests.Core;

public class ReminderTests
{
    private static readonly ReminderDto Weekly = new(ReminderFrequency.Weekly, new LocalTime(8, 0), IsoDayOfWeek.Monday);

    [Fact]
    public void Reminder_is_due_until_its_period_has_an_entry()
    {
        // The reminder is weekly on Monday at 8:00, and the Wednesday at 9:00 lies in the same
        // week, so an entry an hour earlier answers it while one seven days earlier belongs to the
        // week before.
        var category = Make.Category(reminder: Weekly);
        var wednesday = new LocalDateTime(2026, 3, 4, 9, 0);
        Assert.True(ReminderSchedule.IsDue(category, [], wednesday));
        Assert.False(ReminderSchedule.IsDue(category, [Make.Entry(category, wednesday.PlusHours(-1), 1)], wednesday));
        // Last week's entry does not answer this week's reminder; an archived category asks for nothing.
        Assert.True(ReminderSchedule.IsDue(category, [Make.Entry(category, wednesday.PlusDays(-7), 1)], wednesday));
        Assert.False(ReminderSchedule.IsDue(category with { IsArchived = true }, [], wednesday));
    }

    [Fact]
    public void Next_and_previous_occurrences()
    {
        var monday = new LocalDateTime(2026, 3, 2, 8, 0);
        // From an instant that is itself an occurrence, Next moves a full week on, while Previous
        // returns that same instant.
        Assert.Equal(monday.PlusDays(7), ReminderSchedule.Next(Weekly, monday));
        Assert.Equal(monday, ReminderSchedule.Previous(Weekly, monday));
        var monthly = new ReminderDto(ReminderFrequency.Monthly, new LocalTime(19, 0), null, 31);
        // A monthly reminder set to day 31 is expected to land on the 28th of the same month.
        Assert.Equal(new LocalDateTime(2026, 3, 28, 19, 0), ReminderSchedule.Next(monthly, monday));
    }
}

public class ValidatorTests
{
    [Fact]
    public void Category_validator_lists_every_error_by_path()
    {
        var category = Make.Category();
        Assert.Empty(CategoryValidator.Validate(category));

        // Each property breaks one rule; the second field repeats the first one's name apart from
        // case and surrounding spaces, which must count as a duplicate, and the goal points at a
        // field the category does not have.
        var bad = category with
        {
            Name = "  ",
            Icon = "Bolt",
            Color = "pink",
            Fields = [category.Fields[0], category.Fields[0] with { Id = Guid.NewGuid(), Name = " value ", Decimals = 5 }],
            Goal = new GoalDto(Guid.NewGuid(), GoalDirection.AtLeast, -1, PeriodUnit.Week),
            Reminder = new ReminderDto(ReminderFrequency.Monthly, new LocalTime(8, 0), null, 29),
        };
        var errors = CategoryValidator.Validate(bad).Select(e => $"{e.Field}:{e.Code}").ToList();
        // The expected order follows the properties: name, icon, color, fields, goal, reminder;
        // within fields the duplicate comes before the per-field range check.
        Assert.Equal(
            ["Name:required", "Icon:invalid_icon", "Color:invalid_color", "Fields:duplicate", "Fields[1].Decimals:out_of_range",
             "Goal.FieldId:unknown_field", "Goal.Target:out_of_range", "Reminder.DayOfMonth:out_of_range"],
            errors);
        // A weekly reminder without a weekday is refused at Reminder.DayOfWeek, and a 61-character
        // name is refused as too long.
        Assert.Contains(CategoryValidator.Validate(category with { Reminder = Weekly() }), e => e.Field == "Reminder.DayOfWeek");
        Assert.Contains(CategoryValidator.Validate(category with { Name = new string('x', 61) }), e => e.Code == ValidationCodes.TooLong);
    }

    private static ReminderDto Weekly() => new(ReminderFrequency.Weekly, new LocalTime(8, 0));

    [Fact]
    public void Entry_validator_checks_values_against_fields()
    {
        var yesNo = Make.Category(Make.Field(FieldType.YesNo));
        var at = new LocalDateTime(2026, 3, 2, 8, 0);
        Assert.Empty(EntryValidator.Validate(Make.Entry(yesNo, at, 1), yesNo));
        // A yes/no field accepts 1 but not 2.
        Assert.Equal("out_of_range", Assert.Single(EntryValidator.Validate(Make.Entry(yesNo, at, 2), yesNo)).Code);

        var entry = Make.Entry(yesNo, new LocalDateTime(1800, 1, 1, 0, 0), 1);
        var unknown = new EntryValueDto(Guid.NewGuid(), 1);
        // The same unknown value twice gives one duplicate error and an unknown_field error for
        // each copy, all after the timestamp error.
        var errors = EntryValidator.Validate(entry with { Values = [unknown, unknown] }, yesNo);
        Assert.Equal(["Timestamp:out_of_range", "Values:duplicate", $"Values.{unknown.FieldId}:unknown_field", $"Values.{unknown.FieldId}:unknown_field"],
            errors.Select(e => $"{e.Field}:{e.Code}"));
        // With a valid timestamp and no values, the only complaint is that values are required.
        Assert.Equal("required", Assert.Single(EntryValidator.Validate(entry with { Timestamp = at, Values = [] }, yesNo)).Code);
    }

    [Fact]
    public void Profile_validator_checks_zone_language_and_theme()
    {
        var zones = DateTimeZoneProviders.Tzdb;
        Assert.Empty(ProfileValidator.Validate(new ProfileRequest("Europe/Berlin", "de", "dark", false, false), zones));
        // An unknown zone, an upper-case language code and a missing theme each fail, reported in
        // that order.
        Assert.Equal(["TimeZoneId", "Language", "Theme"],
            ProfileValidator.Validate(new ProfileRequest("Mars/Base", "DE", null, false, false), zones).Select(e => e.Field));
    }

    [Fact]
    public void Device_validator_by_platform()
    {
        // A native token may contain a colon, but a space makes it invalid.
        Assert.Empty(DeviceValidator.Validate(new DeviceRequest(DevicePlatform.iOS, "Phone", "abc:123", null)));
        Assert.Equal(["Token:invalid"], DeviceValidator.Validate(new DeviceRequest(DevicePlatform.Android, null, "a b", null)).Select(e => $"{e.Field}:{e.Code}"));

        var push = new WebPushSubscription("https://push.example.com/send/abc", "BAbc-_", "xyz");
        Assert.Empty(DeviceValidator.Validate(new DeviceRequest(DevicePlatform.Web, "Browser", null, push)));
        // On the web platform a token is not applicable, a plain-http endpoint is refused, and an
        // auth key with a slash makes the subscription invalid.
        Assert.Equal(["Token:not_applicable", "Endpoint:invalid_endpoint", "WebPush:invalid"],
            DeviceValidator.Validate(new DeviceRequest(DevicePlatform.Web, null, "t", push with { Endpoint = "http://push.example.com", Auth = "a/b" }))
                .Select(e => $"{e.Field}:{e.Code}"));
        // An undefined platform value gives a single error on Platform and no errors on the other
        // fields.
        Assert.Equal("Platform", Assert.Single(DeviceValidator.Validate(new DeviceRequest((DevicePlatform)9, null, null, null))).Field);
    }

    /// <summary>
    /// Only absolute https addresses without user info, and not naming the local machine or a
    /// private network range, are allowed; empty input is refused.
    /// </summary>
    [Theory]
    [InlineData("https://fcm.googleapis.com/fcm/send/abc", true)]
    [InlineData("http://fcm.googleapis.com/fcm/send/abc", false)]
    [InlineData("https://user:pw@push.example.com/x", false)]
    [InlineData("https://localhost/x", false)]
    [InlineData("https://127.0.0.1/x", false)]
    [InlineData("https://[::1]/x", false)]
    [InlineData("https://10.0.0.8/x", false)]
    [InlineData("/relative/path", false)]
    [InlineData("", false)]
    public void Push_endpoint_policy(string endpoint, bool allowed) =>
        Assert.Equal(allowed, PushEndpointPolicy.IsAllowed(endpoint));

    /// <summary>
    /// Same scheme and host as an allowed address, but a path of 1100 more characters must be
    /// refused.
    /// </summary>
    [Fact]
    public void Push_endpoint_policy_bounds_the_length() =>
        Assert.False(PushEndpointPolicy.IsAllowed("https://push.example.com/" + new string('a', 1100)));
}

public class ExportAndVersionTests
{
    [Fact]
    public void Csv_follows_the_culture_and_guards_formulas()
    {
        // The name holds spaces and a slash, and the field carries a unit, so file naming and the
        // header text are both exercised.
        var category = Make.Category(Make.Field(name: "Distance") with { Unit = "km" }, name: "Rowing / Boat");
        // Out of time order, with a formula-like comment, a comment containing the German
        // separator, and a deleted entry.
        var entries = new[]
        {
            Make.Entry(category, new LocalDateTime(2026, 3, 2, 18, 30), 4.5m) with { Comment = "=SUM(A1)" },
            Make.Entry(category, new LocalDateTime(2026, 3, 1, 9, 5), -2m) with { Comment = "a;b" },
            Make.Entry(category, new LocalDateTime(2026, 3, 3, 9, 5), 1m) with { IsDeleted = true },
        };
        var texts = new ExportTexts("Datum", "Zeit", "Kommentar", "Ja", "Nein");
        var german = CsvExporter.Category(category, entries, CultureInfo.GetCultureInfo("de-DE"), texts);
        // Worked through for German: a byte-order mark, semicolons between cells, the header
        // "Distance (km)" from name and unit, rows sorted by time, the deleted row left out, 4.5
        // written as 4,5, the comment with a semicolon quoted, and the "=" comment prefixed with
        // an apostrophe so a spreadsheet reads it as text.
        Assert.Equal("\uFEFFDatum;Zeit;Distance (km);Kommentar\r\n2026-03-01;09:05;-2;\"a;b\"\r\n2026-03-02;18:30;4,5;'=SUM(A1)\r\n", german);
        var english = CsvExporter.Category(category, entries, CultureInfo.GetCultureInfo("en-US"), texts);
        // In US English the separator is a comma and the decimal mark a dot; the formula guard
        // stays the same.
        Assert.Contains("2026-03-02,18:30,4.5,'=SUM(A1)", english);
        // The name is lower-cased and the space, slash and space each become a hyphen; a name with
        // no usable characters falls back to "export".
        Assert.Equal("fentevex-rowing---boat.csv", CsvExporter.FileName(category, "csv"));
        Assert.Equal("fentevex-export.xlsx", CsvExporter.FileName(category with { Name = "!!" }, "xlsx"));
    }

    [Fact]
    public void App_versions_compare_number_then_build()
    {
        // The version number decides first, so build 1 of a higher version beats build 99.
        Assert.True(AppVersion.Parse("1.3.0+1")!.IsNewerThan(AppVersion.Parse("1.2.0+99")));
        // "1.2" reads as 1.2.0, so equal numbers leave the build to decide: 15 beats 9.
        Assert.True(AppVersion.Parse("1.2.0+15")!.IsNewerThan(AppVersion.Parse("1.2+9")));
        Assert.Equal(AppVersion.Parse("1.2"), AppVersion.Parse("1.2.0"));
        // Pre-release suffixes and negative builds do not parse.
        Assert.Null(AppVersion.Parse("1.2.0-beta"));
        Assert.Null(AppVersion.Parse("1.2.0+-1"));
        Assert.Equal(new AppVersion(new Version(2, 0, 0), 7), AppVersion.Of(new AppRelease("2.0", 7)));
        // A release whose version string does not parse maps to Unknown, which still counts as
        // newer than no version at all.
        Assert.Equal(AppVersion.Unknown, AppVersion.Of(new AppRelease("next", 7)));
        Assert.True(AppVersion.Unknown.IsNewerThan(null));
    }

    [Fact]
    public void Client_log_rules_accept_clean_and_group()
    {
        var client = new ClientInfo(" windows ", "1.0.0", "Linux", "PC", "de-DE", "install", "session");
        var entry = new ClientLogEntry(Instant.FromUtc(2026, 3, 2, 8, 0), ClientLogLevel.Error, "Fentevex.Sync", "Failed\nat 10:02",
            "HttpRequestException", "boom\r\n   at Fentevex.Sync.Run()\r\n   at Other()", Count: 0);
        // One entry with a client is acceptable; no entries, 21 entries or a missing client are
        // not.
        Assert.True(ClientLogRules.IsAcceptable(new ClientLogRequest(client, [entry])));
        Assert.False(ClientLogRules.IsAcceptable(new ClientLogRequest(client, [])));
        Assert.False(ClientLogRules.IsAcceptable(new ClientLogRequest(client, Enumerable.Repeat(entry, 21).ToList())));
        Assert.False(ClientLogRules.IsAcceptable(new ClientLogRequest(null!, [entry])));

        // The platform is trimmed and capitalised; a name outside the known set becomes Other.
        Assert.Equal("Windows", ClientLogRules.Platform(client.Platform));
        Assert.Equal("Other", ClientLogRules.Platform("Amiga"));
        // An undefined level and a 2100-character message show the cleaning: the level falls back
        // to Error, the message is cut to 2000 characters ending in an ellipsis, a count of 0
        // becomes 1, and CRLF line ends become LF.
        var clean = ClientLogRules.Clean(entry with { Level = (ClientLogLevel)42, Message = new string('m', 2100) });
        Assert.Equal(ClientLogLevel.Error, clean.Level);
        Assert.Equal(2000, clean.Message.Length);
        Assert.EndsWith("…", clean.Message);
        Assert.Equal(1, clean.Count);
        Assert.Equal("boom\n   at Fentevex.Sync.Run()\n   at Other()", clean.Exception);
        // A blank session id is replaced by "unknown".
        Assert.Equal("unknown", ClientLogRules.Clean(client with { SessionId = " " }).SessionId);
        // The signature joins level, source, exception type, the first line of the message and the
        // first stack frame, trimmed; the time on the message's second line stays out, so repeats
        // of one failure group together.
        Assert.Equal("Error|Fentevex.Sync|HttpRequestException|Failed|at Fentevex.Sync.Run()", ClientLogRules.Signature(entry));
    }

    [Fact]
    public void Demo_data_is_valid_and_repeatable()
    {
        var today = new LocalDate(2026, 3, 12);
        var now = Instant.FromUtc(2026, 3, 12, 9, 0);
        // Five categories that all pass validation, with entry values that come out the same for
        // the same day and instant.
        var set = DemoData.Create(today, now);
        Assert.Equal(5, set.Categories.Count);
        Assert.All(set.Categories, c => Assert.Empty(CategoryValidator.Validate(c)));
        Assert.All(set.Entries, e => Assert.Empty(EntryValidator.Validate(e, set.Categories.Single(c => c.Id == e.CategoryId))));
        Assert.Equal(set.Entries.Select(e => e.Values[0].Value), DemoData.Create(today, now).Entries.Select(e => e.Values[0].Value));
        // The english flag switches the category names to English.
        Assert.Equal("Weight", DemoData.Create(today, now, english: true).Categories[1].Name);
    }

    [Fact]
    public void Templates_use_catalog_keys()
    {
        // Every template must use a known icon key, a known color key and a defined chart kind.
        Assert.All(CategoryTemplate.All, t =>
        {
            Assert.True(IconCatalog.IsValid(t.Icon));
            Assert.True(ColorCatalog.IsValid(t.Color));
            Assert.True(Enum.IsDefined(t.Chart));
        });
    }
}
