/*
 * Checks the analytics core (goal evaluation, streaks, records, period series, trend fitting and
 * achievements) on categories and entries built by the Make helpers. Dates are fixed around the
 * week that starts on Monday 2026-03-02, so each expected number can be worked out by hand. Most
 * tests lay down daily entries with Make.Daily, pass them with a fixed "now" to a static
 * evaluator, and compare states, values or period starts.
 */
using Fentevex.Core.Analytics;
using Fentevex.Core.Metering;
using NodaTime;

namespace Fentevex.Tests.Core;

public class GoalEvaluatorTests
{
    // A Monday; the week of 2026-03-02 runs to 2026-03-09.
    private static readonly LocalDate Monday = new(2026, 3, 2);

    [Fact]
    public void Evaluate_without_goal_gives_null()
    {
        var category = Make.Category();
        Assert.Null(GoalEvaluator.Evaluate(category, [], Monday.At(new LocalTime(12, 0))));
    }

    [Fact]
    public void Sum_goal_states_follow_actual_and_projection()
    {
        var atLeast = Make.Category(direction: GoalDirection.AtLeast, target: 70);
        var now = Monday.PlusDays(3).At(new LocalTime(12, 0));
        // Four weeks at 10 a day, then this week at the same pace: projected to reach 70.
        var entries = Make.Daily(atLeast, Monday.PlusDays(-28), 32, 10);
        // The 32 daily entries from 28 days before Monday run through Thursday, so this week holds
        // four of them: 4 × 10 gives the actual of 40.
        var onTrack = GoalEvaluator.Evaluate(atLeast, entries, now)!;
        Assert.Equal(GoalState.OnTrack, onTrack.State);
        Assert.Equal(40m, onTrack.Actual);

        // Reached already: achieved for good.
        entries.Add(Make.Entry(atLeast, now.PlusHours(-1), 50));
        // The extra 50 lifts this week's total to 90, past the target of 70 with the week still
        // running.
        Assert.Equal(GoalState.Achieved, GoalEvaluator.Evaluate(atLeast, entries, now)!.State);

        // An at-most goal over the same values is missed once the actual passes the target.
        var atMost = atLeast with { Goal = atLeast.Goal! with { Direction = GoalDirection.AtMost } };
        // The same 90 breaks an at-most target of 70.
        Assert.Equal(GoalState.Missed, GoalEvaluator.Evaluate(atMost, entries, now)!.State);

        // No value at all.
        Assert.Equal(GoalState.NoData, GoalEvaluator.Evaluate(atLeast, [], now)!.State);

        // In the first hours of a first week the total so far is not taken for a daily rate.
        var early = Monday.At(new LocalTime(2, 0));
        // One value of 30, an hour before 02:00 on Monday; the projection stays at 30 instead of
        // scaling two hours of data up to a week, so the at-most goal of 70 is on track.
        var first = GoalEvaluator.Evaluate(atMost, [Make.Entry(atMost, early.PlusHours(-1), 30)], early)!;
        Assert.Equal(30m, first.Projected);
        Assert.Equal(GoalState.OnTrack, first.State);
    }

    [Fact]
    public void Sum_goal_at_risk_when_pace_falls_short()
    {
        var category = Make.Category(direction: GoalDirection.AtLeast, target: 70);
        // Daily values of 2 run through Wednesday, so the week holds only 6 by Thursday noon, and
        // at that pace the week falls far short of 70.
        var entries = Make.Daily(category, Monday.PlusDays(-28), 31, 2);
        Assert.Equal(GoalState.AtRisk, GoalEvaluator.Evaluate(category, entries, Monday.PlusDays(3).At(new LocalTime(12, 0)))!.State);
    }

    [Fact]
    public void Level_goal_uses_the_trend_line()
    {
        var field = Make.Field(aggregation: Aggregation.Average);
        var category = Make.Category(field, GoalDirection.AtMost, 80);
        // Falling from 84 by 0.5 a day: below 80 before the week ends, above it now.
        var from = Monday.PlusDays(-10);
        var entries = Enumerable.Range(0, 13)
            .Select(i => Make.Entry(category, from.PlusDays(i).At(new LocalTime(7, 0)), 84m - i * 0.5m)).ToList();
        var status = GoalEvaluator.Evaluate(category, entries, Monday.PlusDays(2).At(new LocalTime(8, 0)))!;
        Assert.True(status.Actual > 78);
        // The falling trend must project the week's level below the actual.
        Assert.True(status.Projected < status.Actual);
    }

    [Fact]
    public void Meter_goal_reads_consumption_between_readings()
    {
        var field = Make.Field(FieldType.MeterReading);
        var category = Make.Category(field, GoalDirection.AtMost, 100, PeriodUnit.Month);
        var entries = new List<EntryDto>
        {
            Make.Entry(category, new LocalDateTime(2026, 1, 1, 0, 0), 1000),
            Make.Entry(category, new LocalDateTime(2026, 2, 1, 0, 0), 1090),
            Make.Entry(category, new LocalDateTime(2026, 3, 1, 0, 0), 1200),
        };
        // Now is the last day of February, so the month read runs from the 1090 reading to the
        // 1200 reading: 110 used, over the at-most 100; January used only 90.
        var status = GoalEvaluator.Evaluate(category, entries, new LocalDateTime(2026, 3, 1, 0, 0).PlusDays(-1))!;
        Assert.Equal(GoalState.Missed, status.State);
    }

    [Fact]
    public void History_is_newest_first_and_streak_counts_met_periods()
    {
        var category = Make.Category(direction: GoalDirection.AtLeast, target: 30);
        // Three full weeks at 5 a day (35, met), one week before them at 1 a day (7, missed).
        var entries = Make.Daily(category, Monday.PlusDays(-28), 7, 1);
        // Week -28 totals 7 at 1 a day, and weeks -21, -14 and -7 total 35 each at 5 a day. Now is
        // 09:00 on Monday, so the current week is left out and the history starts with the last
        // full week.
        entries.AddRange(Make.Daily(category, Monday.PlusDays(-21), 21, 5));
        var history = GoalEvaluator.History(category, entries, Monday.At(new LocalTime(9, 0)), 4);
        Assert.Equal(4, history.Count);
        Assert.Equal(Monday.PlusDays(-7), history[0].Period.Start);
        Assert.Equal([true, true, true, false], history.Select(h => h.Met));
        // The streak counts met periods from the newest back to the first miss: 3.
        Assert.Equal(3, GoalEvaluator.Streak(history));
        // A count of zero gives an empty list.
        Assert.Empty(GoalEvaluator.History(category, entries, Monday.At(new LocalTime(9, 0)), 0));
    }

    [Fact]
    public void IsMet_follows_direction()
    {
        var goal = new GoalDto(Guid.NewGuid(), GoalDirection.AtMost, 5, PeriodUnit.Week);
        // Meeting an at-most target exactly counts as met.
        Assert.True(GoalEvaluator.IsMet(goal, 5));
        Assert.False(GoalEvaluator.IsMet(goal, 6));
        Assert.True(GoalEvaluator.IsMet(goal with { Direction = GoalDirection.AtLeast }, 6));
        // An unknown value gives null rather than false.
        Assert.Null(GoalEvaluator.IsMet(goal, null));
    }
}

public class StreakAndRecordTests
{
    private static readonly LocalDate Today = new(2026, 3, 12);

    [Fact]
    public void Streak_counts_back_from_yesterday_and_keeps_the_longest()
    {
        // The dates hold a run of four days ending at -7, a run of two ending yesterday, and one
        // date in the future. The current streak counts back from yesterday, so today's missing
        // entry doesn't break it: 2.
        var dates = new[] { Today.PlusDays(-10), Today.PlusDays(-9), Today.PlusDays(-8), Today.PlusDays(-7),
            Today.PlusDays(-2), Today.PlusDays(-1), Today.PlusDays(3) };
        var streak = Streaks.Compute(dates, PeriodUnit.Day, Today);
        Assert.Equal(2, streak.Current);
        Assert.Equal(4, streak.Longest);
        Assert.Equal(Today.PlusDays(-7), streak.LongestEnd);
        // No dates give a current streak of zero.
        Assert.Equal(0, Streaks.Compute([], PeriodUnit.Day, Today).Current);
    }

    [Fact]
    public void Streak_unit_follows_reminder_then_goal()
    {
        var weekly = Make.Category(reminder: new ReminderDto(ReminderFrequency.Weekly, new LocalTime(8, 0), IsoDayOfWeek.Monday));
        // The weekly reminder sets the unit, with no goal at all.
        Assert.Equal(PeriodUnit.Week, Streaks.UnitFor(weekly));
        // Without a reminder, the goal's monthly period sets the unit.
        Assert.Equal(PeriodUnit.Month, Streaks.UnitFor(Make.Category(direction: GoalDirection.AtLeast, period: PeriodUnit.Month)));
    }

    [Fact]
    public void Records_pick_the_best_active_period()
    {
        var category = Make.Category(direction: GoalDirection.AtLeast, target: 10);
        var monday = new LocalDate(2026, 3, 2);
        // Week -14 gets 1 a day (7) and week -7 gets 3 a day (21); the current week has no entries
        // at 09:00 on its Monday.
        var entries = Make.Daily(category, monday.PlusDays(-14), 7, 1);
        entries.AddRange(Make.Daily(category, monday.PlusDays(-7), 7, 3));
        var records = Records.For(category, entries, monday.At(new LocalTime(9, 0)));
        var highest = Assert.Single(records, r => r.Kind == "HighestPeriod");
        Assert.Equal(21m, highest.Value);
        Assert.Equal(monday.PlusDays(-7), highest.Start);

        // The lowest record is week -14 with 7, because the current week has no entries and so
        // doesn't compete.
        var atMost = category with { Goal = category.Goal! with { Direction = GoalDirection.AtMost } };
        // Only periods with entries compete: the current empty week does not count as the lowest.
        Assert.Equal(7m, Assert.Single(Records.For(atMost, entries, monday.At(new LocalTime(9, 0))), r => r.Kind == "LowestPeriod").Value);
        // Without entries there are no records.
        Assert.Empty(Records.For(category, [], monday.At(new LocalTime(9, 0))));
    }
}

public class SeriesTests
{
    [Fact]
    public void Build_lays_values_on_periods_with_the_field_aggregation()
    {
        var field = Make.Field(aggregation: Aggregation.Average);
        var category = Make.Category(field);
        var monday = new LocalDate(2026, 3, 2);
        var entries = new[] { Make.Entry(category, monday.At(new LocalTime(8, 0)), 2), Make.Entry(category, monday.PlusDays(1).At(new LocalTime(8, 0)), 4) };
        // The range covers weeks -7 and 0. Week 0's values 2 and 4 average to 3; week -7 has none,
        // so its value is null and it is not active. Now falls on day 10, after week 0 has ended,
        // so that week is complete.
        var periods = Series.Build(field, entries, PeriodUnit.Week, monday.PlusDays(-7), monday.PlusDays(7), monday.PlusDays(10).AtMidnight());
        Assert.Equal(2, periods.Count);
        Assert.Null(periods[0].Value);
        Assert.Equal(3m, periods[1].Value);
        Assert.True(periods[1].IsComplete);
        Assert.True(periods[1].IsActive);
        Assert.False(periods[0].IsActive);

        // Without a field each entry counts one; an empty summed period after tracking began is zero.
        var counted = Series.Build(null, entries, PeriodUnit.Week, monday, monday.PlusDays(14), monday.PlusDays(20).AtMidnight());
        // Week 0 counts its two entries; week 7 comes after the first entry and has none, so it
        // gets 0 rather than null.
        Assert.Equal([2m, 0m], counted.Select(p => p.Value));
    }

    [Fact]
    public void Meter_readings_give_consumption_intervals()
    {
        var field = Make.Field(FieldType.MeterReading);
        var category = Make.Category(field);
        var entries = new[]
        {
            Make.Entry(category, new LocalDateTime(2026, 1, 11, 0, 0), 120),
            Make.Entry(category, new LocalDateTime(2026, 1, 1, 0, 0), 100),
        };
        // The readings are given out of order and come back in time order. 100 on Jan 1 and 120 on
        // Jan 11 make one interval of 20 over 10 days, 2 a day; Jan 6, halfway between, reads 110.
        var intervals = Series.Intervals(Series.Readings(field, entries));
        var interval = Assert.Single(intervals);
        Assert.Equal(20m, interval.Amount);
        Assert.Equal(2m, interval.PerDay);
        Assert.Equal(110m, Series.ValueAt(Series.Readings(field, entries), new LocalDateTime(2026, 1, 6, 0, 0)));
    }

    [Fact]
    public void Aggregate_takes_last_by_time()
    {
        var values = new List<(LocalDateTime, decimal)> { (new LocalDateTime(2026, 1, 2, 0, 0), 5), (new LocalDateTime(2026, 1, 1, 0, 0), 9) };
        // Last goes by time, so it takes the Jan 2 value of 5, not the 9 that comes last in the
        // list.
        Assert.Equal(5m, Series.Aggregate(Aggregation.Last, values));
        Assert.Equal(5m, Series.Aggregate(Aggregation.Min, values));
        Assert.Equal(14m, Series.Aggregate(Aggregation.Sum, values));
    }

    [Fact]
    public void Period_math_stays_aligned()
    {
        // 2026-03-08 is a Sunday, and its week starts on the Monday before it.
        Assert.Equal(new LocalDate(2026, 3, 2), PeriodMath.Start(new LocalDate(2026, 3, 8), PeriodUnit.Week));
        Assert.Equal(new LocalDate(2025, 10, 1), PeriodMath.Previous(new LocalDate(2026, 1, 1), PeriodUnit.Quarter));
        // The first quarter of 2026 has 31 + 28 + 31 = 90 days.
        Assert.Equal(90, PeriodMath.Days(new LocalDate(2026, 1, 1), PeriodUnit.Quarter));
        Assert.Equal(PeriodUnit.Day, PeriodMath.Finer(PeriodUnit.Week));
        Assert.Null(PeriodMath.Finer(PeriodUnit.Day));
        // The range touches January, February and March, which gives three months.
        Assert.Equal(3, PeriodMath.Enumerate(new LocalDate(2026, 1, 15), new LocalDate(2026, 3, 2), PeriodUnit.Month).Count());
    }

    [Fact]
    public void Trend_fits_dates_and_datetimes_on_one_scale()
    {
        // X counts days from Trend.Epoch, so noon on that day is 0.5, and a date falls on the same
        // X as its midnight.
        Assert.Equal(0.5, Trend.X(Trend.Epoch.At(new LocalTime(12, 0))), 6);
        Assert.Equal(Trend.X(Trend.Epoch.PlusDays(3)), Trend.X(Trend.Epoch.PlusDays(3).AtMidnight()));

        var start = new LocalDateTime(2026, 1, 1, 0, 0);
        // Values 1, 3 and 5 on one-day steps fit a line exactly: slope 2 a day, R² of 1, and 7 one
        // day later.
        var line = Trend.Fit([(start, 1m), (start.PlusDays(1), 3m), (start.PlusDays(2), 5m)])!;
        Assert.Equal(2, line.Slope, 6);
        Assert.Equal(1, line.RSquared, 6);
        Assert.Equal(7, line.At(Trend.X(start.PlusDays(3))), 6);
        // A single point, or points at the same X, give no line.
        Assert.Null(Trend.Fit([(start, 1m)]));
        Assert.Null(Trend.Fit([(start, 1m), (start, 2m)]));
    }
}

public class AchievementTests
{
    [Fact]
    public void Summary_earns_badges_and_points()
    {
        var category = Make.Category();
        var from = new LocalDate(2026, 1, 1);
        // Ten entries of 1 at 06:00 from Jan 1: the tenth, on Jan 10, earns Entries10; the seventh
        // day in a row, Jan 7, earns Streak7; the 06:00 hour earns EarlyBird. With one category,
        // Collector's progress is 1.
        var entries = Make.Daily(category, from, 10, 1, hour: 6);
        var summary = Achievements.Summarize([category], entries, from.PlusDays(10).At(new LocalTime(12, 0)));
        Assert.Equal(10, summary.Entries);
        Assert.True(summary.Badges.Single(b => b.Key == "FirstEntry").IsEarned);
        Assert.Equal(from.PlusDays(9), summary.Badges.Single(b => b.Key == "Entries10").EarnedOn);
        Assert.Equal(from.PlusDays(6), summary.Badges.Single(b => b.Key == "Streak7").EarnedOn);
        Assert.True(summary.Badges.Single(b => b.Key == "EarlyBird").IsEarned);
        Assert.False(summary.Badges.Single(b => b.Key == "NightOwl").IsEarned);
        Assert.Equal(1, summary.Badges.Single(b => b.Key == "Collector").Progress);
        // 10 entries + FirstEntry 10 + Entries10 20 + Streak7 30 + EarlyBird 10.
        Assert.Equal(80, summary.Points);

        // Entries of a deleted category count for nothing.
        var gone = Achievements.Summarize([category with { IsDeleted = true }], entries, from.PlusDays(10).AtMidnight());
        // The same entries under a deleted category earn no points.
        Assert.Equal(0, gone.Points);
    }

    [Fact]
    public void Goal_streak_badge_reads_met_periods()
    {
        var category = Make.Category(direction: GoalDirection.AtLeast, target: 7);
        var monday = new LocalDate(2026, 3, 2);
        // Three weeks of 1 a day meet the weekly target of 7 three times; the third week ends on
        // the Sunday before Monday, so GoalStreak3 is earned that day.
        var entries = Make.Daily(category, monday.PlusDays(-21), 21, 1);
        var summary = Achievements.Summarize([category], entries, monday.At(new LocalTime(9, 0)));
        Assert.True(summary.Badges.Single(b => b.Key == "FirstGoal").IsEarned);
        Assert.Equal(monday.PlusDays(-1), summary.Badges.Single(b => b.Key == "GoalStreak3").EarnedOn);
    }

    [Fact]
    public void Levels_grow_with_points()
    {
        Assert.Equal(1, Achievements.LevelFor(99));
        Assert.Equal(2, Achievements.LevelFor(250));
        Assert.Equal(3, Achievements.LevelFor(300));
        // Level 3 starts at exactly 300 points, and 250 still stays in level 2.
        Assert.Equal(300, Achievements.PointsForLevel(3));
    }
}
