using System.Globalization;
using BrareDex.Core.Platform;

namespace BrareDex.Core.Install;

/// <summary>
/// A parsed registry detect clause (see <see cref="DetectSpec.ParseRegistry"/>).
/// Without value name and operator only the key has to exist; with an operator
/// the value is compared numerically or as a version.
/// </summary>
public sealed record RegistryDetect(
    RegistryHive Hive,
    string KeyPath,
    string? ValueName,
    string? Operator,
    long Required,
    Version? RequiredVersion = null)
{
    /// <summary>True when the registry satisfies this clause.</summary>
    public bool IsSatisfied(IRegistryReader registry)
    {
        ArgumentNullException.ThrowIfNull(registry);
        if (ValueName is null && Operator is null)
            return registry.KeyExists(Hive, KeyPath);

        // With an operator but no value name, the "Release" value is read, as in the numeric form
        // "…::Release>=378389".
        var raw = registry.GetValue(Hive, KeyPath, ValueName ?? "Release");
        if (raw is null) return false;
        if (Operator is null) return true;

        var text = Convert.ToString(raw, CultureInfo.InvariantCulture);
        if (RequiredVersion is not null)
        {
            // The value is compared as a version only when the clause operand had a dot; an
            // unreadable registry text counts as not satisfied.
            var actual = DetectSpec.ParseVersion(text!);
            if (actual is null) return false;
            // Only ">=" and "=" reach here, so any other operator means exact equality.
            return Operator == ">=" ? actual >= RequiredVersion : actual == RequiredVersion;
        }

        // A non-integer value, e.g. a version string against a pure-number clause, is treated as
        // not satisfied rather than an error.
        if (!long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number))
            return false;
        return Operator == ">=" ? number >= Required : number == Required;
    }
}
