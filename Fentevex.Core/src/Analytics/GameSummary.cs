namespace Fentevex.Core.Analytics;

/// <summary>
/// The owner's game: the total points, the derived experience level and the badges.
/// </summary>
/// <param name="Points">The total points.</param>
/// <param name="Level">The current level.</param>
/// <param name="PointsForNextLevel">The total points the next level needs.</param>
/// <param name="PointsInLevel">The points earned within the current level.</param>
/// <param name="LevelSpan">The number of points needed to advance a level.</param>
/// <param name="Badges">The badges, earned and locked.</param>
/// <param name="Entries">The number of visible entries the points were computed from.</param>
public sealed record GameSummary(
    int Points,
    int Level,
    int PointsForNextLevel,
    int PointsInLevel,
    int LevelSpan,
    IReadOnlyList<Badge> Badges,
    int Entries
);
