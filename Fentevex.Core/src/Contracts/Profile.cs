namespace Fentevex.Core.Contracts;

/// <summary>The signed-in user's settings subset exposed by /me.</summary>
public sealed record ProfileResponse(string TimeZoneId, string Language, string Theme, bool PushEnabled, bool ShowCategoryNameInPush);

/// <summary>Partial update: null = leave unchanged.</summary>
public sealed record ProfileRequest(
    string? TimeZoneId,
    string? Language,
    string? Theme,
    bool PushEnabled,
    bool ShowCategoryNameInPush);
