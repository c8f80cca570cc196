/*
 * Checks that every resource key the shared UI can ask for has non-blank English and German texts,
 * and that the registered localizer follows the current UI culture. Keys collects names from
 * quoted literals in the shared project's .cs and .razor sources, from enum names run through
 * fixed formats, and from catalogs, validation codes, badges, templates and the records found in
 * demo data. A new enum value, catalog entry, template, badge or validation code needs both texts
 * before this test passes.
 */
using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Text.RegularExpressions;
using Fentevex.Core.Analytics;
using Fentevex.Core.Contracts;
using Fentevex.Core.Demo;
using Fentevex.Core.Metering;
using Fentevex.Core.Validation;
using Fentevex.Shared.Localization;
using Fentevex.Shared.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using NodaTime;

namespace Fentevex.Tests.Shared;

public partial class StringsTests
{
    /// <summary>
    /// A key is a quoted word starting upper-case, holding an underscore and ending in a letter or
    /// digit: "Nav_Settings" matches, while "Hello" (no underscore) and "Nav_" (ends in the
    /// underscore) do not. Every matching literal counts, whether or not it is used as a key.
    /// </summary>
    [GeneratedRegex("\"([A-Z][A-Za-z0-9]*_[A-Za-z0-9_]*[A-Za-z0-9])\"")]
    private static partial Regex LiteralKey();

    /// <summary>Every key the code asks for: the literal ones in the sources, and the composed ones with every value their parts take.</summary>
    private static IEnumerable<string> Keys()
    {
        // The search climbs from the test output folder to the first folder holding
        // Fentevex.Shared; if the root is passed without a match, Parent gives null and the next
        // check throws.
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(folder.FullName, "Fentevex.Shared")))
            folder = folder.Parent!;
        foreach (var file in Directory.EnumerateFiles(Path.Combine(folder.FullName, "Fentevex.Shared", "src"), "*.*", SearchOption.AllDirectories)
                     .Where(f => f.EndsWith(".cs") || f.EndsWith(".razor")))
            foreach (Match match in LiteralKey().Matches(File.ReadAllText(file)))
                yield return match.Groups[1].Value;

        // Each formats every name of the enum, so Each<PeriodUnit>("Unit_{0}_Tab") gives
        // "Unit_Week_Tab" for Week.
        IEnumerable<string> Each<T>(string format) where T : struct, Enum => Enum.GetNames<T>().Select(n => string.Format(CultureInfo.InvariantCulture, format, n));
        foreach (var key in Each<Aggregation>("Aggregation_{0}").Concat(Each<ChartKind>("Chart_{0}")).Concat(Each<FeedbackKind>("Feedback_{0}"))
                     .Concat(Each<FieldType>("FieldType_{0}")).Concat(Each<FieldType>("FieldType_{0}_Text")).Concat(Each<ReminderFrequency>("Frequency_{0}"))
                     .Concat(Each<GoalDirection>("Goal_{0}")).Concat(Each<GoalDirection>("Goal_{0}_Option")).Concat(Each<GoalState>("GoalState_{0}"))
                     .Concat(Each<DevicePlatform>("Platform_{0}")).Concat(Each<PushState>("Push_{0}")).Concat(Each<UpdateMode>("Update_Hint_{0}"))
                     .Concat(Each<PeriodUnit>("Streak_{0}")).Concat(Each<PeriodUnit>("Unit_{0}_Tab")).Concat(Each<PeriodUnit>("Unit_{0}_Plural"))
                     .Concat(Each<PeriodUnit>("Period_Current_{0}")).Concat(Each<PeriodUnit>("Period_Per_{0}")))
            yield return key;

        foreach (var key in IconCatalog.Keys) yield return "Icon_" + key;
        foreach (var key in ColorCatalog.Keys) yield return "Color_" + key;
        foreach (var key in ProfileRules.Languages) yield return "Language_" + key;
        foreach (var key in ProfileRules.Themes) yield return "Theme_" + key;
        // The value of each public static field is used, so a field holding "required" gives
        // "Validation_required".
        foreach (var field in typeof(ValidationCodes).GetFields(BindingFlags.Public | BindingFlags.Static))
            yield return "Validation_" + field.GetValue(null);
        // Badge keys come from whatever a summary over no categories and no entries lists.
        foreach (var badge in Achievements.Summarize([], [], new LocalDateTime(2026, 3, 5, 12, 0)).Badges)
        {
            yield return $"Badge_{badge.Key}_Title";
            yield return $"Badge_{badge.Key}_Text";
        }

        foreach (var template in CategoryTemplate.All)
        {
            yield return $"Template_{template.Key}_Name";
            yield return $"Template_{template.Key}_Text";
            foreach (var field in template.Fields)
                yield return $"Template_{template.Key}_{field.NameKey}";
        }

        // Record kinds are taken only from what the fixed demo data produces.
        var demo = DemoData.Create(new LocalDate(2026, 3, 5), Instant.FromUtc(2026, 3, 5, 12, 0), english: true);
        foreach (var category in demo.Categories)
            foreach (var record in Records.For(category, demo.Entries.Where(e => e.CategoryId == category.Id).ToList(), new LocalDateTime(2026, 3, 5, 12, 0)))
                yield return "Record_" + record.Kind;
    }

    [Fact]
    public void Every_key_has_a_text_in_english_and_german()
    {
        // The invariant set holds the English texts. Passing false for parents means a German key
        // missing from the German set is not filled from English.
        var resources = new ResourceManager("Fentevex.Shared.Localization.AppStrings", typeof(AppStrings).Assembly);
        var english = resources.GetResourceSet(CultureInfo.InvariantCulture, true, false)!;
        var german = resources.GetResourceSet(CultureInfo.GetCultureInfo("de"), true, false)!;
        // Distinct drops keys that appear both as literals and as composed keys.
        var missing = Keys().Distinct()
            .Where(key => string.IsNullOrWhiteSpace(english.GetString(key)) || string.IsNullOrWhiteSpace(german.GetString(key)))
            .ToList();
        Assert.Empty(missing);
    }

    [Fact]
    public async Task The_localizer_answers_in_the_current_language()
    {
        await using var host = new AppHost();
        var localizer = host.Services.GetRequiredService<IStringLocalizer<AppStrings>>();
        // The culture is restored in finally so the change does not leak into other tests on this
        // thread.
        var before = CultureInfo.CurrentUICulture;
        try
        {
            CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("de-DE");
            // Dashboard_Hello is a format text that takes the name as its argument.
            Assert.Equal("Hallo, Ana", localizer["Dashboard_Hello", "Ana"].Value);
            CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("en-US");
            Assert.Equal("Hello, Ana", localizer["Dashboard_Hello", "Ana"].Value);
            Assert.False(localizer["Nav_Settings"].ResourceNotFound);
        }
        finally
        {
            CultureInfo.CurrentUICulture = before;
        }
    }
}
