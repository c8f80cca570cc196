using System.Globalization;
using Microsoft.Extensions.Localization;
using Fentevex.Core.Analytics;
using Fentevex.Core.Metering;
using Fentevex.Shared.Localization;
using NodaTime;
using NodaTime.Calendars;

namespace Fentevex.Shared.Services;

/// <summary>
/// Display formatting for the shared screens: current culture, localized relative phrases, period labels,
/// and the units that fields and goals are rendered in. Everything uses the current culture (which the
/// language preference drives), so switching language takes effect everywhere without re-plumbing.
/// </summary>
public static class Display
{
  /// <summary>
  /// Read on every call rather than cached, so a culture applied after startup shows in the next
  /// formatted value.
  /// </summary>
  private static CultureInfo Culture => CultureInfo.CurrentCulture;
  /// <summary>
  /// Only the German layout gets its own day-first patterns; every other language uses the
  /// month-first patterns below.
  /// </summary>
  private static bool German => Culture.TwoLetterISOLanguageName == "de";

  /// <summary>A number, grouped per culture and with the locale's decimal separator.</summary>
  public static string Number(decimal value, int decimals = 0) =>
    value.ToString("N" + decimals, Culture);

  /// <summary>
  /// Whole numbers only; "N0" groups digits per culture, so 12345 becomes "12,345" in English and
  /// "12.345" in German.
  /// </summary>
  public static string Number(long value) => value.ToString("N0", Culture);

  /// <summary>
  /// A value of a field, as that field is rendered, with its unit.
  /// </summary>
  public static string Value(FieldDto field, decimal? value, int? decimals = null) =>
    value is { } v ? ValueFormat.Format(field, v, Culture, withUnit: true, decimals) : "–";

  /// <summary>The same, without the unit; for headlines that name the unit separately.</summary>
  public static string ValueWithoutUnit(FieldDto field, decimal? value) =>
    value is { } v ? ValueFormat.Format(field, v, Culture, withUnit: false) : "–";

  /// <summary>
  /// A share of 1 is 100 percent: 0.256 renders as "26 %" or "26%", depending on the culture.
  /// </summary>
  public static string Percent(double? share) =>
    share is { } s ? s.ToString("P0", Culture) : "–";

  /// <summary>A date, written out (for example "May 23, 2026").</summary>
  public static string Date(LocalDate date)
  {
    // Only the date part matters; the unspecified kind keeps any time zone from shifting the day.
    var d = date.ToDateTimeUnspecified();
    return d.ToString(German ? "d. MMMM yyyy" : "MMM d, yyyy", Culture);
  }

  /// <summary>
  /// A weekday with day and month but no year, for lists within the current year.
  /// </summary>
  public static string DayLong(LocalDate date)
  {
    var d = date.ToDateTimeUnspecified();
    return d.ToString(German ? "ddd, d. MMMM" : "ddd, MMM d", Culture);
  }

  /// <summary>
  /// The culture's short time pattern, so German shows "14:30" and English "2:30 PM".
  /// </summary>
  public static string Time(LocalTime time) => time.ToString("t", Culture);

  /// <summary>
  /// A moment for recent events ("Today", "Yesterday", or an absolute day once older), since
  /// reminder-driven events often happen in the past.
  /// </summary>
  public static string Moment(IStringLocalizer<AppStrings> l, LocalDateTime at, LocalDate today) =>
    Period.Between(at.Date, today, PeriodUnits.Days).Days switch
    {
      0 => l["Relative_TodayAt", Time(at.TimeOfDay)].Value,
      1 => l["Relative_YesterdayAt", Time(at.TimeOfDay)].Value,
      _ => Date(at.Date) + ", " + Time(at.TimeOfDay)
    };

  /// <summary>A full date in the past as a phrase ("today", "yesterday", "3 days ago").</summary>
  public static string Ago(IStringLocalizer<AppStrings> l, LocalDate date, LocalDate today)
  {
    // Counted in days only, so a date 40 days back stays "40 days ago" instead of turning into
    // months; a future date counts as today.
    var days = Period.Between(date, today, PeriodUnits.Days).Days;
    return days switch
    {
      <= 0 => l["Relative_Today"],
      1 => l["Relative_Yesterday"],
      _ => l["Relative_DaysAgo", Number(days)]
    };
  }

  /// <summary>
  /// The label for a period by its start: a date, the ISO week, a month, a quarter, or a year. The month
  /// includes its year, because it appears on the trend axis across year boundaries.
  /// </summary>
  public static string PeriodLabel(IStringLocalizer<AppStrings> l, LocalDate start, PeriodUnit unit) =>
    unit switch
    {
      PeriodUnit.Day => start.ToDateTimeUnspecified()
        .ToString(German ? "dddd, d. MMMM yyyy" : "dddd, MMMM d, yyyy", Culture),
      PeriodUnit.Week => l["Period_WeekLabel", WeekOfYear(start), WeekYearRules.Iso.GetWeekYear(start)],
      PeriodUnit.Month => start.ToDateTimeUnspecified().ToString("MMMM yyyy", Culture),
      PeriodUnit.Quarter => $"Q{(start.Month - 1) / 3 + 1} {start.Year}",
      _ => start.Year.ToString(CultureInfo.InvariantCulture)
    };

  /// <summary>A compact label for chart axes and stats rows ("10/24", "KW18", "May", "Q2/26").</summary>
  public static string PeriodShort(IStringLocalizer<AppStrings> l, LocalDate start, PeriodUnit unit, bool withYear = false) =>
    unit switch
    {
      PeriodUnit.Day => start.ToDateTimeUnspecified().ToString(German ? "d.M." : "M/d", Culture),
      PeriodUnit.Week => l["Period_WeekShort", WeekOfYear(start)],
      PeriodUnit.Month => start.ToDateTimeUnspecified().ToString(withYear ? "MMM yy" : "MMM", Culture),
      PeriodUnit.Quarter => $"Q{(start.Month - 1) / 3 + 1}/{start.Year % 100:00}",
      _ => start.Year.ToString(CultureInfo.InvariantCulture)
    };

  /// <summary>"This day / this week / ...", for headlines about the current period.</summary>
  public static string CurrentPeriod(IStringLocalizer<AppStrings> l, PeriodUnit unit) =>
    l["Period_Current_" + unit];

  /// <summary>"per day" and the like, for target labels.</summary>
  public static string Per(IStringLocalizer<AppStrings> l, PeriodUnit unit) => l["Period_Per_" + unit];

  /// <summary>
  /// ISO weeks start on Monday, and the first week holds the first Thursday, so 1 January can fall
  /// in week 52 or 53 of the year before; the week label takes its year from the same rules.
  /// </summary>
  public static int WeekOfYear(LocalDate date) => WeekYearRules.Iso.GetWeekOfWeekYear(date);

  /// <summary>A goal as a short phrase: "at most 5 h per week".</summary>
  public static string Goal(IStringLocalizer<AppStrings> l, GoalDto goal, FieldDto field) =>
    $"{l["Goal_" + goal.Direction]} {Value(field, goal.Target)} {Per(l, goal.Period)}";

  /// <summary>
  /// The name of a field's aggregation in a grid header: "Sum", "Average", and so on; for a checkbox it
  /// names what is counted.
  /// </summary>
  public static string AggregationLabel(IStringLocalizer<AppStrings> l, FieldDto? field) =>
    field is null ? l["Aggregation_Count"].Value
    : field.Type == FieldType.YesNo ? l["Aggregation_YesCount"].Value
    : field.Type == FieldType.MeterReading ? l["Aggregation_Consumption"].Value
    : l["Aggregation_" + field.EffectiveAggregation].Value;

  /// <summary>A goal's state, as a short phrase, and the UI's text color for it.</summary>
  public static string StateText(IStringLocalizer<AppStrings> l, GoalState state) =>
    l["GoalState_" + state].Value;

  /// <summary>
  /// CSS class names; no state and unknown states share the neutral class.
  /// </summary>
  public static string StateClass(GoalState state) => state switch
  {
    GoalState.OnTrack or GoalState.Achieved => "status--good",
    GoalState.AtRisk => "status--risk",
    GoalState.Missed => "status--bad",
    _ => "status--none"
  };
}
