using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.RegularExpressions;

namespace BrareDex.Core;

/// <summary>
/// A SemVer 2.0 version (<c>1.2.3</c>, <c>1.2.3-beta.1</c>); build metadata after <c>+</c> is
/// accepted and ignored, so it takes no part in equality or order.
/// </summary>
public sealed partial record ReleaseVersion(long Major, long Minor, long Patch, string? Prerelease)
    : IComparable<ReleaseVersion>
{
    [GeneratedRegex(@"^(0|[1-9]\d*)\.(0|[1-9]\d*)\.(0|[1-9]\d*)"
                    + @"(?:-((?:0|[1-9]\d*|\d*[A-Za-z-][0-9A-Za-z-]*)(?:\.(?:0|[1-9]\d*|\d*[A-Za-z-][0-9A-Za-z-]*))*))?"
                    + @"(?:\+[0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*)?$", RegexOptions.CultureInvariant)]
    private static partial Regex Pattern();

    public static bool TryParse(string? text, [NotNullWhen(true)] out ReleaseVersion? version)
    {
        version = null;
        var m = text is null ? null : Pattern().Match(text);
        if (m is null || !m.Success
            || !long.TryParse(m.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var major)
            || !long.TryParse(m.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var minor)
            || !long.TryParse(m.Groups[3].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var patch))
            return false;
        version = new ReleaseVersion(major, minor, patch, m.Groups[4].Success ? m.Groups[4].Value : null);
        return true;
    }

    public static ReleaseVersion Parse(string text) =>
        TryParse(text, out var version) ? version : throw new FormatException($"'{text}' is not a version.");

    /// <summary>SemVer precedence: numbers first, then a pre-release sorts below its release.</summary>
    public int CompareTo(ReleaseVersion? other)
    {
        if (other is null) return 1;
        var c = Major.CompareTo(other.Major);
        if (c == 0) c = Minor.CompareTo(other.Minor);
        if (c == 0) c = Patch.CompareTo(other.Patch);
        if (c != 0 || Prerelease == other.Prerelease) return c;
        if (Prerelease is null) return 1;
        if (other.Prerelease is null) return -1;
        var mine = Prerelease.Split('.');
        var theirs = other.Prerelease.Split('.');
        for (var i = 0; i < Math.Min(mine.Length, theirs.Length); i++)
        {
            var numeric = long.TryParse(mine[i], NumberStyles.None, CultureInfo.InvariantCulture, out var a);
            var otherNumeric = long.TryParse(theirs[i], NumberStyles.None, CultureInfo.InvariantCulture, out var b);
            // Numeric identifiers compare as numbers and sort below alphanumeric ones.
            c = numeric && otherNumeric ? a.CompareTo(b)
                : numeric ? -1 : otherNumeric ? 1 : string.CompareOrdinal(mine[i], theirs[i]);
            if (c != 0) return c;
        }
        return mine.Length.CompareTo(theirs.Length);
    }

    public static bool operator <(ReleaseVersion? a, ReleaseVersion? b) => Compare(a, b) < 0;
    public static bool operator >(ReleaseVersion? a, ReleaseVersion? b) => Compare(a, b) > 0;
    public static bool operator <=(ReleaseVersion? a, ReleaseVersion? b) => Compare(a, b) <= 0;
    public static bool operator >=(ReleaseVersion? a, ReleaseVersion? b) => Compare(a, b) >= 0;

    private static int Compare(ReleaseVersion? a, ReleaseVersion? b) => a is null ? (b is null ? 0 : -1) : a.CompareTo(b);

    public override string ToString() =>
        $"{Major}.{Minor}.{Patch}" + (Prerelease is null ? string.Empty : "-" + Prerelease);
}
