namespace BrareDex.Core.Install;

/// <summary>
/// Expands placeholders of the manifest text fields with the current values.
/// Unknown placeholders remain as-is in the text, so that the defect is visible.
///
/// Known placeholders: <c>${InstallDir}</c>, <c>${SettingsDir}</c>,
/// <c>${DataDir}</c>, <c>${PackageDir}</c>, <c>${PrevVersion}</c>.
/// </summary>
public sealed class Placeholders
{
    /// <summary>
    /// Keys are matched ordinally, so "${installdir}" is not expanded and stays visible in the
    /// text.
    /// </summary>
    private readonly Dictionary<string, string> values = new(StringComparer.Ordinal);

    public Placeholders(InstallLayout layout, string? previousVersion)
    {
        ArgumentNullException.ThrowIfNull(layout);
        values["InstallDir"] = layout.InstallDir;
        values["SettingsDir"] = layout.SettingsDir;
        values["DataDir"] = layout.DataDir;
        // With no previous version, "${PrevVersion}" expands to an empty string rather than
        // staying as-is.
        values["PrevVersion"] = previousVersion ?? string.Empty;
    }

    /// <summary>
    /// The dictionary is copied, so WithPackageDir never changes the original set.
    /// </summary>
    private Placeholders(Dictionary<string, string> copy) =>
        values = new(copy, StringComparer.Ordinal);

    /// <summary>New set with an added <c>${PackageDir}</c> value.</summary>
    public Placeholders WithPackageDir(string packageDir)
    {
        var copy = new Placeholders(values);
        copy.values["PackageDir"] = packageDir;
        return copy;
    }

    public string Expand(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        foreach (var (key, value) in values)
            text = text.Replace("${" + key + "}", value, StringComparison.Ordinal);
        return text;
    }

    /// <summary>
    /// Relative results are resolved against the process's current directory.
    /// </summary>
    public string ExpandPath(string text) => Path.GetFullPath(Expand(text));
}
