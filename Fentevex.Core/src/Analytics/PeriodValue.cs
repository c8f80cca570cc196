using NodaTime;

namespace Fentevex.Core.Analytics;

/// <summary>One period of a cyclic summary.</summary>
public sealed record PeriodValue(LocalDate Start, LocalDate End, decimal? Value, int Count, double Coverage)
{
    /// <summary>Whether the period has run to its end.</summary>
    /// <remarks>
    /// A period short of full coverage still counts as complete from 97 percent on when it holds at least one
    /// <see cref="Count"/>.
    /// </remarks>
    public bool IsComplete => Coverage >= 0.97 && (Coverage >= 0.999 || Count > 0);

    /// <summary>Whether the period holds entries and a value.</summary>
    public bool IsActive => Count > 0 && Value is not null;
}
