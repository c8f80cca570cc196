namespace Fentevex.Shared.Components;

/// <summary>One point on an analytics chart.</summary>
public sealed record ChartPoint(string Label, double? Y, string Tooltip, string Text, string? Color = null, bool IsSummary = false);
