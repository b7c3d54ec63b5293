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

/// <summary>
/// Removes an installation: exactly what its state owns (files, Uninstall.exe, install.json, the
/// <c>.installer</c> folder, its shortcuts, its uninstall entry), then the folders left empty up to the
/// install folder. What the install does not own stays. Settings and data go only when asked; a
/// shared data folder that another installation of the product still has is handed over to it.
/// A known folder itself is never deleted.
/// </summary>
public sealed class Uninstaller
{
    private readonly InstallerHost host;

    public Uninstaller(InstallerHost host) => this.host = host;

    public Task<UninstallResult> RunAsync(InstallLayout layout, UninstallOptions options, CancellationToken ct,
        IProgress<InstallStep>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(options);
        return Task.Run(() =>
        {
            // An interrupted apply is undone first, so the state read below describes what is on disk.
            InstallTransaction.RecoverInterrupted(layout, host);
            var state = InstallStateStore.Read(layout.StateFile)
                ?? throw new InstallerException(InstallerError.NotInstalled, $"No install state in {layout.InstallDir}.");
            InstallTransaction.EnsureNotRunning(host, layout.InstallDir);
            ct.ThrowIfCancellationRequested();
            var warnings = new List<string>();
            progress?.Report(new InstallStep(InstallPhase.Removing, state.Version, 0, 10));
            RemoveInstall(layout, state, warnings);
            var handedOver = options.RemoveSettingsAndData
                ? RemoveData(layout, options.SharedDataFolders, state.Publisher ?? PublisherOf(layout), state.Product, progress, warnings)
                : [];
            progress?.Report(new InstallStep(InstallPhase.Done, state.Version, 100, 100));
            host.Log.Info($"Uninstalled {state.Product} {state.Version} from {layout.InstallDir}; {warnings.Count} warning(s).");
            return new UninstallResult(state.Version, handedOver, warnings);
        }, ct);
    }

    /// <summary>
    /// Removes what is there before a clean reinstall, the same way as <see cref="RunAsync"/>. Where
    /// the state can't be read, the folder the manifest's layout names and the manifest's uninstall
    /// entry go instead.
    /// </summary>
    public void PrepareCleanReinstall(ManifestV3 manifest, InstallLayout layout, bool removeSettingsAndData,
        IReadOnlyList<string>? sharedDataFolders, IProgress<InstallStep>? progress)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(layout);
        var warnings = new List<string>();
        InstallTransaction.EnsureNotRunning(host, layout.InstallDir);
        progress?.Report(new InstallStep(InstallPhase.Removing, manifest.Version, 0, 0));
        InstallState? state;
        try
        {
            InstallTransaction.RecoverInterrupted(layout, host);
            state = InstallStateStore.Read(layout.StateFile);
        }
        catch (Exception ex) when (ex is InstallerException or IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            var broken = InstallLayout.For(manifest, host.Folders).InstallDir;
            host.Log.Warn($"The install state in {layout.InstallDir} can't be read ({ex.Message}) — removing {broken} as a whole.");
            DeleteFolder(broken, warnings);
            host.Uninstall.Remove(manifest.Install.UninstallKey);
            state = null;
        }
        if (state is not null)
        {
            RemoveInstall(layout, state, warnings);
        }
        if (removeSettingsAndData)
        {
            RemoveData(layout, sharedDataFolders, manifest.Publisher, manifest.Product, progress, warnings);
        }
    }

    private void RemoveInstall(InstallLayout layout, InstallState state, List<string> warnings)
    {
        var files = state.AllFiles().ToArray();
        foreach (var rel in files)
        {
            DeleteFile(Path.Combine(layout.InstallDir, rel), warnings);
        }
        DeleteFile(layout.UninstallExe, warnings);
        DeleteFile(layout.InstallInfoFile, warnings);
        DeleteFolder(layout.InstallerDir, warnings);
        foreach (var shortcut in ApplyRun.ResolveShortcuts(state.Shortcuts, host.Folders))
        {
            DeleteFile(shortcut, warnings);
        }
        if (state.UninstallKey is not null)
        {
            host.Uninstall.Remove(state.UninstallKey);
        }
        ApplyRun.RemoveEmptyFolders(layout.InstallDir, files, removeRoot: true);
    }

    /// <summary>The layout's settings and data folders and the shared ones; returns what was handed over.</summary>
    private List<string> RemoveData(InstallLayout layout, IReadOnlyList<string>? shared, string publisher, string product,
        IProgress<InstallStep>? progress, List<string> warnings)
    {
        progress?.Report(new InstallStep(InstallPhase.RemovingData, product, 0, 80));
        foreach (var dir in new[] { layout.SettingsDir, layout.DataDir }.Where(d => !string.IsNullOrEmpty(d)))
        {
            DeleteFolder(dir, warnings);
        }
        var handedOver = new List<string>();
        var names = (shared ?? []).Where(EmbeddedSettings.IsFolderName).ToArray();
        var heir = names.Length == 0 ? null : SharedDataHandover.Heir(host.Folders, publisher, product, layout.InstallDir, host.Log);
        foreach (var name in names)
        {
            var folder = Path.Combine(host.Folders.LocalAppData, name);
            if (heir is not null)
            {
                handedOver.Add($"{name} → {heir.Layout.InstallDir}");
                host.Log.Info($"{folder} stays: {heir.Layout.InstallDir} still uses it.");
                continue;
            }
            DeleteFolder(folder, warnings);
        }
        return handedOver;
    }

    private static string PublisherOf(InstallLayout layout) =>
        Path.GetFileName(Path.GetDirectoryName(layout.InstallDir.TrimEnd(Path.DirectorySeparatorChar))) ?? string.Empty;

    private void DeleteFile(string path, List<string> warnings)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            warnings.Add($"{path} not removed: {ex.Message}");
            host.Log.Warn(warnings[^1]);
        }
    }

    private void DeleteFolder(string path, List<string> warnings)
    {
        var full = Path.GetFullPath(path);
        // A known folder, or one that holds a known folder, is never deleted.
        if (new[] { host.Folders.LocalAppData, host.Folders.RoamingAppData, host.Folders.StartMenuPrograms, host.Folders.Desktop }
            .Select(k => Path.TrimEndingDirectorySeparator(Path.GetFullPath(k)))
            .Any(k => string.Equals(k, Path.TrimEndingDirectorySeparator(full), StringComparison.OrdinalIgnoreCase)
                      || k.StartsWith(Path.TrimEndingDirectorySeparator(full) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
        {
            warnings.Add($"{full} is a known folder — not removed.");
            host.Log.Warn(warnings[^1]);
            return;
        }
        try
        {
            if (Directory.Exists(full)) Directory.Delete(full, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            warnings.Add($"{full} not removed: {ex.Message}");
            host.Log.Warn(warnings[^1]);
        }
    }
}
