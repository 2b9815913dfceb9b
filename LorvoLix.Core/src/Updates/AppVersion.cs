/*
 * Parses dotted version strings of one to four numeric parts into a value that orders part by part
 * as numbers, and formats it back. TryParse fills missing parts with zero, OfAssembly reads the
 * assembly's file version through it, and every comparison operator goes through CompareTo.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Reflection;

namespace LorvoLix.Core.Updates;

/// <summary>
/// An app version as <c>Major.Minor.Patch</c>, with an optional fourth
/// <c>Build</c> component.
/// </summary>
public readonly record struct AppVersion(int Major, int Minor, int Patch, int Build) : IComparable<AppVersion>
{
    private const int MaxComponents = 4;

    public static bool TryParse(string? text, out AppVersion version)
    {
        version = default;
        if (string.IsNullOrWhiteSpace(text)) return false;

        var parts = text.Trim().Split('.');
        // Five or more parts fail here. An empty part, as in "1..2", fails in the loop below
        // because it has no digits.
        if (parts.Length is > MaxComponents or 0) return false;

        // NumberStyles.None refuses "+1", "1e3", stray whitespace, separators —
        // every one of which would otherwise parse to something that looks
        // like a version and then sorts wrongly.
        var values = new int[MaxComponents];
        for (var i = 0; i < parts.Length; i++)
        {
            if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out values[i]))
                return false;
        }

        version = new(values[0], values[1], values[2], values[3]);
        return true;
    }

    public static AppVersion OfAssembly(Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);

        var attribute = assembly.GetCustomAttribute<AssemblyFileVersionAttribute>();
        return TryParse(attribute?.Version, out var version) ? version : default;
    }

    /// <summary>
    /// The same version with its build set.
    /// </summary>
    public AppVersion WithBuild(int build) => this with { Build = build };

    public int CompareTo(AppVersion other)
    {
        // Parts compare as numbers, not as text: 1.10.0 is newer than 1.9.5 because 10 > 9 at the
        // minor part.
        if (Major != other.Major) return Major.CompareTo(other.Major);
        if (Minor != other.Minor) return Minor.CompareTo(other.Minor);
        if (Patch != other.Patch) return Patch.CompareTo(other.Patch);
        return Build.CompareTo(other.Build);
    }

    public static bool operator <(AppVersion a, AppVersion b) => a.CompareTo(b) < 0;
    public static bool operator >(AppVersion a, AppVersion b) => a.CompareTo(b) > 0;
    public static bool operator <=(AppVersion a, AppVersion b) => a.CompareTo(b) <= 0;
    public static bool operator >=(AppVersion a, AppVersion b) => a.CompareTo(b) >= 0;

    /// <summary>
    /// The three release parts, without the build.
    /// </summary>
    public string Release => string.Create(CultureInfo.InvariantCulture, $"{Major}.{Minor}.{Patch}");

    /// <summary>
    /// How the version is shown: <c>1.0.79</c>, or <c>1.9.1 (41)</c> when
    /// there is a build.
    /// </summary>
    public string Display => Build == 0 ? Release : string.Create(CultureInfo.InvariantCulture, $"{Release} ({Build})");

    public override string ToString() =>
        Build == 0
            ? string.Create(CultureInfo.InvariantCulture, $"{Major}.{Minor}.{Patch}")
            : string.Create(CultureInfo.InvariantCulture, $"{Major}.{Minor}.{Patch}.{Build}");
}
