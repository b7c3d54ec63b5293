using System.Globalization;
using BrareDex.Core.Contracts;
using BrareDex.Core.Platform;

namespace BrareDex.Core.Install;

/// <summary>
/// The microformat of the <see cref="DetectRule.Registry"/> clause:
/// <code>HKLM\Software\…\Uninstall\{AppId}::DisplayVersion>=1.0</code>
/// means hive + key path, double colon = value name, <c>>=1.0</c> =
/// the value must read as a version of at least 1.0. <c>=</c> means exact
/// match, and a pure number is a numeric value (<code>…::Release>=378389</code>).
///
/// The value name separator is found by a right-to-left search for <c>::</c>.
/// </summary>
public static class DetectSpec
{
    /// <summary>Parse registry clause to <see cref="RegistryDetect"/>. null when the line is empty.</summary>
    /// <exception cref="InstallerException">(<see cref="InstallerError.ManifestInvalid"/>) unreadable.</exception>
    public static RegistryDetect? ParseRegistry(string spec)
    {
        if (string.IsNullOrWhiteSpace(spec)) return null;
        var rest = spec.Trim();

        // 1) operator (value token never contains '='/'>').
        string? op = null;
        long required = 0;
        Version? requiredVersion = null;
        // ">=" is searched first because its "=" would otherwise be taken alone, leaving ">" in
        // the value name.
        var opAt = rest.IndexOf(">=", StringComparison.Ordinal);
        var opLen = 2;
        if (opAt < 0)
        {
            opAt = rest.IndexOf('=', StringComparison.Ordinal);
            opLen = 1;
        }
        if (opAt >= 0)
        {
            op = rest.Substring(opAt, opLen);
            var operand = rest.Substring(opAt + opLen).Trim();
            // A dot in the operand selects version comparison: ">=1.0" reads Version(1,0,0,0);
            // "378389" stays a long.
            if (operand.Contains('.', StringComparison.Ordinal))
            {
                requiredVersion = ParseVersion(operand)
                    ?? throw Invalid(spec);
            }
            else if (!long.TryParse(operand, NumberStyles.Integer, CultureInfo.InvariantCulture, out required))
            {
                throw Invalid(spec);
            }
            // The operator and operand are cut off before the value name is searched, so a dotted
            // or numeric operand cannot be mistaken for part of it.
            rest = rest.Substring(0, opAt);
        }

        // 2) last double colon separates value name. After operator removal,
        //    search for double colon in registry path (path has single colons).
        string? valueName = null;
        var colon = rest.LastIndexOf("::", StringComparison.Ordinal);
        var colonLen = 2;
        // alternative single-character delimiter `|`: used when it comes after
        // the last double colon, e.g. for paths such as `C:\Program Files\...`.
        var altAt = rest.LastIndexOf('|');
        // A '|' after the last "::" wins, so "HKCU\Key::A|B" takes "B" as value name and "Key::A"
        // stays in the key path.
        if (altAt > colon) { colon = altAt; colonLen = 1; }
        if (colon >= 0)
        {
            valueName = rest.Substring(colon + colonLen).Trim();
            rest = rest.Substring(0, colon);
            // A trailing separator with nothing after it means key existence only, unless an
            // operator was given.
            if (valueName.Length == 0) valueName = null;
        }

        // 3) hive, the rest is the key path
        // (e.g. HKCU\Software\Notepad++, not a value, just existence).
        var parts = rest.Trim().Split('\\', 2);
        var hive = parts[0].ToUpperInvariant() switch
        {
            "HKLM" or "HKEY_LOCAL_MACHINE" => (RegistryHive?)RegistryHive.LocalMachine,
            "HKCU" or "HKEY_CURRENT_USER" => RegistryHive.CurrentUser,
            _ => null,
        };
        // A hive alone, such as "HKLM" or "HKLM\", has no key path and is rejected.
        if (hive is null || parts.Length < 2 || string.IsNullOrWhiteSpace(parts[1]))
            throw Invalid(spec);

        // Leading and trailing backslashes are dropped, so "HKLM\\Software\" gives key "Software".
        return new RegistryDetect(hive.Value, parts[1].Trim('\\'), valueName, op, required, requiredVersion);
    }

    /// <summary>Parses a dotted version: <c>2.0</c> → Version(2,0,0,0); null if not version.</summary>
    public static Version? ParseVersion(string text)
    {
        var parts = (text ?? string.Empty).Trim().Split('.');
        // More than four parts cannot fit a Version; fewer are padded with zeros, so "2.5" becomes
        // 2.5.0.0.
        if (parts.Length > 4) return null;
        var nums = new int[4];
        for (var i = 0; i < parts.Length; i++)
        {
            // NumberStyles.None rejects signs and spaces inside parts, so "1.-2" or "1. 2" are not
            // versions; an empty part such as in "1..2" fails too.
            if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out nums[i]))
                return null;
        }
        return new Version(nums[0], nums[1], nums[2], nums[3]);
    }

    private static InstallerException Invalid(string spec) => new(
        InstallerError.ManifestInvalid,
        $"manifest: detect rule '{spec}' cannot be read.");
}
