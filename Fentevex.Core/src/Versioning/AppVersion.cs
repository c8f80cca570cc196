using Fentevex.Core.Contracts;
using System;
using System.Globalization;
using System.Reflection;

namespace Fentevex.Core.Versioning;

/// <summary>
/// Semantic version plus a monotonically increasing build number — the single
/// sortable value that the update gate, the release log and the dropped-version
/// marker all compare. The semantic part is what the product owner reads ("1.2.0");
/// the build number is what the machine compares, because the informational version
/// carries an arbitrary source revision and sorts meaninglessly. Server and clients
/// share this type so the comparison can not drift between them.
/// </summary>
public sealed record AppVersion(Version Version, int Build) : IComparable<AppVersion>
{
    /// <summary>
    /// What an app build is worth when it cannot say — an assembly with no
    /// informational version. Not "no app at all": it admits the caller is running
    /// code and simply does not know which, so it compares older than every real
    /// release and nobody is ever gated behind it.
    /// </summary>
    public static AppVersion Unknown { get; } = new(new Version(0, 0, 0), 0);

    /// <summary>"1.2.0" — the part the product owner reads.</summary>
    public string Number => Version.ToString(3);

    /// <summary>The build's own version, written into the assembly by the packaging.</summary>
    public static AppVersion Of(Assembly assembly)
        => Parse(assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                    ?.InformationalVersion)
           ?? Unknown;

    /// <summary>The release the API offers, in the same shape the build speaks.</summary>
    public static AppVersion Of(AppRelease release)
        => System.Version.TryParse(release.Version, out var version)
            ? new AppVersion(Normalize(version), release.Build)
            : Unknown;

    /// <summary>
    /// Accepts both spellings — "1.2.0" as the release log records it, "1.2.0+15"
    /// as a build pins it. A value that is neither yields no version rather than
    /// one invented to replace it, so a malformed input can not sort as a release.
    /// </summary>
    public static AppVersion? Parse(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        // A build is pinned as "1.2.0+15"; a published release carries only the
        // number — the build is its row's key and not part of its own version.
        var parts = value.Split('+', 2);

        // System.Version needs at least a major and a minor part, so "1" or "1.2.0-beta" yields no
        // version.
        if (!System.Version.TryParse(parts[0], out var version))
            return null;

        // With no "+" part, as in a release log entry, the build stays 0.
        var build = 0;

        // NumberStyles.None rejects signs and whitespace, so a build is never negative, and
        // "1.2.0+-1" or "1.2.0+ 15" yields no version.
        if (parts.Length == 2 &&
            !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out build))
            return null;

        return new AppVersion(Normalize(version), build);
    }

    public bool IsNewerThan(AppVersion? other) => CompareTo(other) > 0;

    // The update gate's comparison: the semantic number decides, the build only
    // separates releases of one number, and a value that yields no version is the
    // oldest thing there is.
    public int CompareTo(AppVersion? other)
    {
        // Null sorts below every instance, so IsNewerThan(null) is always true.
        if (other is null)
            return 1;

        var byVersion = Version.CompareTo(other.Version);

        // 1.2.0+15 beats 1.2.0+9 on build alone, but 1.3.0+1 beats 1.2.0+99 because the number
        // decides first.
        return byVersion != 0 ? byVersion : Build.CompareTo(other.Build);
    }

    public override string ToString() => $"{Number}+{Build}";

    // System.Version.ToString() on "1.0" returns "1.0"; normalising to three
    // components keeps "1.0" and "1.0.0" comparable rather than unequal.
    private static System.Version Normalize(System.Version version) =>
        new(version.Major, version.Minor, Math.Max(version.Build, 0));
}
