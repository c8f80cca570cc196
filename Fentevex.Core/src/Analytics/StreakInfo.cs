using Fentevex.Core.Metering;
using NodaTime;

namespace Fentevex.Core.Analytics;

/// <summary>A streak count for a <see cref="PeriodUnit"/> plus the longest streak ever and the day it ended.</summary>
/// <param name="Current">Length of the current consecutive run.</param>
/// <param name="Longest">Longest consecutive run ever.</param>
/// <param name="LongestEnd">The day the longest run ended; null when never.</param>
public sealed record StreakInfo(PeriodUnit Unit, int Current, int Longest, LocalDate? LongestEnd);

/// <summary>A record entry of a given <see cref="Kind"/> with its value, the day it started, an optional
/// period unit and an optional tracked field id.</summary>
public sealed record RecordItem(string Kind, decimal Value, LocalDate Start, PeriodUnit? Unit, Guid? FieldId);
