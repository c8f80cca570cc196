namespace Fentevex.Core.Analytics;

using NodaTime;

/// <summary>
/// A badge the owner can earn.
/// </summary>
/// <param name="Key">Stable identifier of the badge.</param>
/// <param name="Icon">Font Awesome icon without the <c>fa-solid fa-</c> prefix.</param>
/// <param name="Points">Points this badge is worth once earned.</param>
/// <param name="EarnedOn">Date the owner earned the badge, or <c>null</c> while locked.</param>
/// <param name="Progress">Current step towards the badge.</param>
/// <param name="Goal">Steps needed to earn the badge.</param>
public sealed record Badge(
    string Key,
    string Icon,
    int Points,
    LocalDate? EarnedOn,
    int Progress,
    int Goal
)
{
    /// <summary>Gets whether the owner has earned this badge.</summary>
    public bool IsEarned => EarnedOn.HasValue;
}
