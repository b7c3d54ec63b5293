namespace BrareDex.Core.Trust;

/// <summary>
/// Structural limits the schema cannot express.
/// </summary>
public static class ManifestRules
{
    /// <summary>Per-package size bound: longs are 64-bit; this is 8 GiB.</summary>
    public const long MaxPackageSize = 8_589_934_592L;

    /// <summary>Folder-name limits: 1..64 chars after trimming, none of <c>\ / : * ? " &lt; &gt; |</c> or control chars, not <c>.</c>/<c>..</c>.</summary>
    public static bool IsValidFolderName(string? name)
    {
        // The length test runs on the raw string, so names of 1 to 64 chars pass here before
        // trimming is checked.
        if (name is not { Length: > 0 and <= 64 })
        {
            return false;
        }

        // A name with leading or trailing whitespace is rejected rather than trimmed.
        if (name.Trim() != name || name == "." || name == "..")
        {
            return false;
        }

        return name.IndexOfAny(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }) < 0
            && !name.Any(char.IsControl);
    }

    /// <summary>
    /// The key-id prefix of staging signing keys.
    /// </summary>
    public const string StagingKidPrefix = "downloads-staging-";
}
