/*
 * Builds a gamification summary from categories and entries. Deleted categories and their entries
 * are dropped first, then a fixed table of badges is evaluated, and finally the points are
 * totalled and turned into a level. Summarize sorts the entries by timestamp once and groups them
 * per category, and the badge evaluators rely on that order to report the date a badge was first
 * reached. Each evaluator returns a progress count and a nullable date, where null means not yet
 * earned.
 */
using Fentevex.Core.Metering;
using NodaTime;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Fentevex.Core.Analytics;

public static class Achievements
{
    /// <summary>
    /// Goal is the progress count the badge needs. Points are added to the total only while the
    /// badge is earned.
    /// </summary>
    private sealed record Definition(string Key, string Icon, int Points, int Goal);

    /// <summary>
    /// Badges appear in the result in this order. Key selects the rule in Summarize, so a key with
    /// no matching arm gets progress 0 and no date.
    /// </summary>
    private static readonly Definition[] Definitions =
    [
        new("FirstEntry", "sparkles", 10, 1),
        new("Entries10", "check", 20, 10),
        new("Entries100", "star", 50, 100),
        new("Entries1000", "trophy", 200, 1000),
        new("Collector", "layers", 20, 3),
        new("MultiDimensional", "layers", 10, 2),
        new("Streak7", "flame", 30, 7),
        new("Streak30", "flame", 100, 30),
        new("Streak100", "flame", 300, 100),
        new("FirstGoal", "target", 30, 1),
        new("GoalStreak3", "target", 50, 3),
        new("GoalStreak12", "trophy", 200, 12),
        new("EarlyBird", "sun", 10, 1),
        new("NightOwl", "moon", 10, 1),
        new("LoyalYear", "calendar", 100, 12),
    ];

    public static GameSummary Summarize(
        IReadOnlyCollection<CategoryDto> categories,
        IReadOnlyCollection<EntryDto> entries,
        LocalDateTime now)
    {
        var active = categories.Where(c => !c.IsDeleted).ToList();
        var ids = active.Select(c => c.Id).ToHashSet();
        // Sorting by timestamp lets Count, Earliest and DistinctMonths treat the first matching
        // entry as the earliest date.
        var all = entries
            .Where(e => !e.IsDeleted && ids.Contains(e.CategoryId))
            .OrderBy(e => e.Timestamp)
            .ToList();
        var perCategory = all
            .GroupBy(e => e.CategoryId)
            .ToDictionary(g => g.Key, g => (IReadOnlyCollection<EntryDto>)g.ToList());

        var badges = new List<Badge>();

        foreach (var badge in Definitions)
        {
            // Collector example: with goal 3 and five active categories, progress is 5 and the
            // date is the UTC date the third-oldest category was created. MultiDimensional reports
            // 2 and the creation date of the oldest category with at least two fields, or
            // otherwise the largest field count with no date.
            var (achieved, date) = badge.Key switch
            {
                "FirstEntry" or "Entries100" or "Entries10" or "Entries1000" => Count(all, badge.Goal),
                "Collector" => (active.Count, active.Count < badge.Goal ? null
                    : active.OrderBy(c => c.CreatedAt).ElementAt(badge.Goal - 1).CreatedAt.InUtc().Date),
                "MultiDimensional" => active.Where(c => c.Fields.Count >= 2).OrderBy(c => c.CreatedAt).FirstOrDefault()
                    is { } multi ? (2, multi.CreatedAt.InUtc().Date)
                    : (active.Count == 0 ? 0 : active.Max(c => c.Fields.Count), null),
                "Streak100" or "Streak7" or "Streak30" => DailyStreak(perCategory.Values, badge.Goal, now.Date),
                "FirstGoal" or "GoalStreak3" or "GoalStreak12" => GoalStreak(active, perCategory, badge.Goal, now),
                "EarlyBird" => Earliest(all, static e => e.Timestamp.Hour < 7),
                "NightOwl" => Earliest(all, static e => e.Timestamp.Hour >= 23 || e.Timestamp.Hour < 4),
                "LoyalYear" => DistinctMonths(all, badge.Goal),
                _ => (0, (LocalDate?)null),
            };

            // Progress is clamped to Goal, so 150 entries show as 100 of 100 for Entries100.
            badges.Add(new(badge.Key, badge.Icon, badge.Points, date, Math.Min(achieved, badge.Goal), badge.Goal));
        }

        // Each active entry is worth one point, on top of the points from earned badges.
        var points = all.Count + badges.Where(b => b.IsEarned).Sum(b => b.Points);
        // Example with 230 points: PointsForLevel(2) is 100, which is at most 230, while
        // PointsForLevel(3) is 300, which is above it. That gives level 2 and a floor of 100, so
        // the summary shows 130 of 200 toward level 3.
        var level = LevelFor(points);
        var floor = PointsForLevel(level);
        var next = PointsForLevel(level + 1);
        return new(points, level, next, points - floor, next - floor, badges, all.Count);
    }

    public static int LevelFor(int points)
    {
        var level = 1;
        while (PointsForLevel(level + 1) <= points)
            level++;
        return level;
    }

    /// <summary>
    /// Level 1 starts at 0 points, and the thresholds then grow as 100, 300, 600 for levels 2, 3
    /// and 4.
    /// </summary>
    public static int PointsForLevel(int level) => 50 * level * (level - 1);

    private static (int Achieved, LocalDate? Date) Count(List<EntryDto> all, int goal) =>
        (all.Count, all.Count < goal ? (LocalDate?)null : all[goal - 1].Date);

    private static (int Achieved, LocalDate? Date) Earliest(List<EntryDto> all, Func<EntryDto, bool> predicate) =>
        all.FirstOrDefault(predicate) is { } entry ? (1, entry.Date) : (0, null);

    private static (int Achieved, LocalDate? Date) DistinctMonths(List<EntryDto> all, int goal)
    {
        var months = new HashSet<(int Year, int Month)>();
        foreach (var entry in all)
            if (months.Add((entry.Timestamp.Year, entry.Timestamp.Month)) && months.Count == goal)
                return (goal, entry.Date);

        return (months.Count, null);
    }

    private static (int Achieved, LocalDate? Date) DailyStreak(IEnumerable<IReadOnlyCollection<EntryDto>> categories, int goal, LocalDate today)
    {
        var best = 0;
        LocalDate? achieved = null;

        foreach (var category in categories)
        {
            // Dates after today are ignored and duplicates collapse, so several entries on one day
            // count once. Any gap between dates resets the run to 1.
            var dates = category.Select(e => e.Date).Where(d => d <= today).Distinct().Order().ToList();
            var run = 0;

            for (var i = 0; i < dates.Count; i++)
            {
                run = i > 0 && dates[i - 1].PlusDays(1) == dates[i] ? run + 1 : 1;
                best = Math.Max(best, run);

                // Streaks are counted within a single category, never across categories. The
                // earliest date on which any category's run hits the goal is kept.
                if (run == goal && (achieved is null || dates[i] < achieved))
                    achieved = dates[i];
            }
        }

        return (best, achieved);
    }

    private static (int Achieved, LocalDate? Date) GoalStreak(
        List<CategoryDto> categories,
        Dictionary<Guid, IReadOnlyCollection<EntryDto>> entries,
        int goal,
        LocalDateTime now)
    {
        var best = 0;
        LocalDate? achieved = null;

        foreach (var category in categories.Where(c => c.Goal is not null))
        {
            if (!entries.TryGetValue(category.Id, out var categoryEntries))
                continue;

            var streak = 0;
            // History is walked in reverse. Only Met equal to true extends the run, so false or
            // null resets it to zero.
            foreach (var period in Enumerable.Reverse(GoalEvaluator.History(category, categoryEntries, now, 36)))
            {
                streak = period.Met is true ? streak + 1 : 0;
                best = Math.Max(best, streak);

                if (streak == goal)
                {
                    var end = period.Period.End;
                    // The stored date is the day before the period's End. A later candidate
                    // replaces the current one only when it is strictly earlier.
                    if (achieved is not null && end.PlusDays(-1) >= achieved.Value)
                        continue;

                    // Period end is stored minus one day; comparing it the same way keeps the
                    // earliest achievement when ends differ.
                    achieved = end.PlusDays(-1);
                }
            }
        }

        return (best, achieved);
    }
}
