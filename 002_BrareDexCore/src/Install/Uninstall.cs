using BrareDex.Core.Contracts;
using BrareDex.Core.Install.Contributions;
using BrareDex.Core.Platform;
using BrareDex.Core.State;

namespace BrareDex.Core.Install;

/// <summary>Options of an uninstallation.</summary>
/// <param name="RemoveSettingsAndData">Also remove this publisher's per-user data (ADR-009).</param>
/// <param name="SharedDataFolders">Additional publisher-owned LocalAppData folders (ADR-014).</param>
public sealed record UninstallOptions(
    bool RemoveSettingsAndData = false,
    IReadOnlyList<string>? SharedDataFolders = null);

/// <summary>The result of an uninstallation.</summary>
/// <param name="Version">The version that was removed.</param>
/// <param name="HandedOver">Programs handed over for uninstallation.</param>
/// <param name="Warnings">Warnings raised during the uninstallation.</param>
public sealed record UninstallResult(
    string Version,
    IReadOnlyList<string> HandedOver,
    IReadOnlyList<string> Warnings);

/// <summary>An existing <c>{product, version}</c> installation and the state that describes it.</summary>
/// <param name="Layout">Layout of the installation.</param>
/// <param name="State">Read state for the installed version.</param>
public sealed record FoundInstall(InstallLayout Layout, InstallState State);

/// <summary>
/// Search for real installations of the same publisher and product on disk (ADR-011).
/// </summary>
public static class InstallCatalog
{
    /// <summary>
    /// Installations below <c>{LocalAppData}\Programs\&lt;publisher&gt;</c> whose state names the
    /// product. A legacy v1 record counts only when its product id matches
    /// <paramref name="productCode"/>. No root: an empty sequence; an unreadable record is logged and
    /// skipped without affecting the other entries.
    /// </summary>
    public static IReadOnlyList<FoundInstall> Find(
        IKnownFolders folders, string publisher, string product, ILog? log = null, string? productCode = null)
    {
        ArgumentNullException.ThrowIfNull(folders);
        var root = Path.Combine(folders.LocalAppData, "Programs", publisher);
        // No publisher folder means nothing was ever installed, so the result is empty rather than
        // an error.
        if (!Directory.Exists(root)) return [];
        var found = new List<FoundInstall>();
        foreach (var dir in Directory.EnumerateDirectories(root))
        {
            // One unreadable record must not hide the other, valid installations.
            T? Safe<T>(Func<T?> read) where T : class
            {
                try { return read(); }
                catch (Exception ex) when (ex is InstallerException or IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
                {
                    log?.Warn($"Ignored an unreadable installation record below {root}: {ex.Message}");
                    return null;
                }
            }
            // An unreadable install.json is turned into null, and the layout is then built without
            // it.
            var layout = InstallLayout.FromInstallDir(dir, Safe(() => InstallStateStore.ReadInfo(Path.Combine(dir, "install.json"))));
            // A failure on one directory skips only that directory and leaves the others in the
            // scan.
            var state = Safe(() => InstallStateStore.Read(layout.StateFile, product));
            // A folder of the same publisher that holds another product is ignored; the product
            // name is compared case-insensitively.
            if (state is null || !string.Equals(state.Product, product, StringComparison.OrdinalIgnoreCase)) continue;
            // A legacy v1 record counts only when its product id matches. With no productCode
            // given, only a v1 record without an id can match.
            if (state.IsLegacyV1 && !string.Equals(state.ProductId, productCode, StringComparison.OrdinalIgnoreCase)) continue;
            found.Add(new FoundInstall(layout, state));
        }
        return found;
    }
}
