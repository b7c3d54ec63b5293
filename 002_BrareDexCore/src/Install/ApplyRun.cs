using System.Text.Json;
using BrareDex.Core.Contracts;
using BrareDex.Core.Platform;
using BrareDex.Core.Planning;
using BrareDex.Core.State;
using BrareDex.Core.Trust;

namespace BrareDex.Core.Install;

/// <summary>
/// One plan, carried out: the previous version moves into the backup, the new files move into the install
/// folder, the uninstall entry, the shortcuts and install.json follow, the state file is written LAST and
/// the journal is removed. From the journal on, a crash is recovered by <see cref="Restore"/>; from the
/// commit on, the old version is gone.
/// </summary>
internal sealed class ApplyRun
{
    private const string JournalCopies = ".journal";

    private readonly InstallerHost host;
    private readonly InstallLayout layout;
    private readonly string staging;
    private readonly InstallState installed;
    private readonly bool fresh;
    private readonly string backup;
    private readonly List<string> warnings = [];
    private ApplyJournal? journal;
    private string[] oldFiles = [];
    private string? newUninstallKey;

    public ApplyRun(InstallerHost host, InstallLayout layout, string staging, InstallState? installed, bool fresh)
    {
        this.host = host;
        this.layout = layout;
        this.staging = staging;
        this.installed = installed!;
        this.fresh = fresh;
        backup = Path.Combine(staging, "backup");
    }

    public IReadOnlyList<string> Warnings => warnings;

    public void Begin(InstallPlan plan, IReadOnlyDictionary<string, IReadOnlyList<string>> extracted,
        ManifestV3 manifest, string? uninstallExeSource)
    {
        // A backup left from an earlier run is cleared so that old files from two runs are never
        // mixed.
        if (Directory.Exists(backup))
        {
            Directory.Delete(backup, recursive: true);
        }
        Directory.CreateDirectory(Path.Combine(backup, JournalCopies));
        Directory.CreateDirectory(layout.InstallerDir);

        var preserved = PreservedSet(manifest, installed);
        var moves = new List<(string From, string Rel)>();
        var skipped = 0;
        foreach (var pp in plan.ToFetch)
        {
            var target = pp.Target;
            var source = InstallTransaction.ExtractDir(staging, pp.Package.Id);
            foreach (var f in extracted[pp.Package.Id])
            {
                // An empty target places the package's files at the root of the install folder.
                var rel = target.Length == 0 ? f : Path.Combine(target, f);
                // replace=false and the file is there: the user's is kept
                if (preserved.Contains(rel) && File.Exists(Path.Combine(layout.InstallDir, rel)))
                {
                    host.Log.Info($"{rel}: preserved — the installed copy is kept.");
                    skipped++;
                    continue;
                }
                moves.Add((Path.Combine(source, f), rel));
            }
        }
        if (uninstallExeSource is not null)
        {
            var target = Path.Combine(staging, "uninstall", Path.GetFileName(layout.UninstallExe));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(uninstallExeSource, target, overwrite: true);
            moves.Add((target, Path.GetFileName(layout.UninstallExe)));
        }

        var newFiles = moves.Select(m => new NewFile(m.Rel, m.From)).ToArray();
        // Preserved paths are left out, so the user's copy stays in the install folder and never
        // passes through the backup.
        oldFiles = plan.Packages
            .Where(p => (p.Change is PackageChange.Changed or PackageChange.Repair) && p.Installed is not null)
            .SelectMany(p => p.Installed!.Files)
            .Concat(plan.Removed.SelectMany(p => p.Files))
            .Concat(plan.AdoptsV1 ? installed.LegacyFiles : Array.Empty<string>())
            .Where(rel => !preserved.Contains(rel))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        CopyIfExists(layout.StateFile, Path.Combine(backup, JournalCopies, "state.json"));
        CopyIfExists(layout.InstallInfoFile, Path.Combine(backup, JournalCopies, "install.json"));
        newUninstallKey = manifest.Install.UninstallKey;
        journal = new ApplyJournal(
            1, manifest.Version, PreviousVersion: installed?.Version, Fresh: fresh,
            BackupDir: backup, NewFiles: newFiles, UninstallKey: newUninstallKey,
            PreviousUninstallEntry: host.Uninstall.Read(installed?.UninstallKey ?? newUninstallKey),
            CreatedShortcuts: []);
        // The journal is on disk before the first file moves, so a crash from here on can be
        // undone by Restore. The copies of state.json and install.json are taken just before it,
        // so Restore always finds the pre-run versions.
        InstallStateStore.WriteJsonAtomic(layout.JournalFile, journal);

        // Every old file leaves the install folder before any new file arrives. A file that the
        // new version drops therefore ends up only in the backup, and Restore brings it back.
        foreach (var rel in oldFiles)
        {
            MoveToBackup(rel);
        }
        var moved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (from, rel) in moves)
        {
            var to = Path.Combine(layout.InstallDir, rel);
            // The same rel path comes from a second package. The first package's copy is already
            // in place and must not go to the backup, or Restore would treat a new file as the
            // previous version's. It is deleted, and the later package's copy takes its place.
            if (!moved.Add(rel))
            {
                host.Log.Warn($"{rel} is in more than one package — the later one in the manifest wins.");
                File.Delete(to);
            }
            else
            {
                // This also catches files that no package tracked, such as leftovers the user
                // placed at a path the new version now uses. They are kept in the backup so a
                // rollback returns them.
                MoveToBackup(rel);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Move(from, to);
        }
        // Package target folders are created even when no file was moved into them.
        foreach (var pp in plan.Packages.Where(p => p.Target.Length > 0))
        {
            Directory.CreateDirectory(Path.Combine(layout.InstallDir, pp.Target));
        }
        host.Log.Info($"Applied {moves.Count} file(s); {oldFiles.Length} previous file(s) kept in {backup} until the commit; {skipped} preserved file(s) left as they were.");
    }

    /// <summary>
    /// The manifest's never-overwrite list unioned with the running state's, as one lookup set of
    /// backslash-separated relative paths.
    /// </summary>
    internal static HashSet<string> PreservedSet(ManifestV3 manifest, InstallState? installed)
        => manifest.Packages.SelectMany(ManifestRulesV3.NeverOverwritePaths)
            .Concat(installed?.Packages.SelectMany(p => p.Preserved ?? []) ?? [])
            .Select(rel => rel.Replace('/', '\\').TrimStart('\\'))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    private string? PreviousServer()
    {
        // An unreadable install.json yields no server, so the request's value or null is written.
        try { return InstallStateStore.ReadInfo(layout.InstallInfoFile)?.Server; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    public void Finish(ManifestV3 m, InstallState state, InstallRequest request)
    {
        var server = request.Server ?? PreviousServer();
        InstallStateStore.WriteInfo(layout.InstallInfoFile,
            new InstallInfo(m.Product, m.Edition, request.InstallId, null, null, null, server));

        // The first shortcut whose target exists supplies the icon; otherwise the uninstaller is
        // used.
        var icon = m.ShortcutsOrEmpty.Select(TargetOf).FirstOrDefault(File.Exists);
        host.Uninstall.Write(new UninstallEntry(m.Install.UninstallKey, m.Install.DisplayName, m.Version,
            m.Publisher, layout.InstallDir, icon ?? layout.UninstallExe, $"\"{layout.UninstallExe}\" /uninstall", EstimateSizeKb(state)));

        var resolved = m.ShortcutsOrEmpty.SelectMany(s => ShortcutPaths(s, host.Folders)).ToArray();
        // The journal lists the shortcuts before any is created, so a crash mid-loop still lets
        // Restore delete them. Paths that already exist are left out because they belong to the
        // previous version and must survive a rollback.
        journal = journal! with
        {
            CreatedShortcuts = resolved.Where(p => !File.Exists(p.Path)).Select(p => p.Path).ToArray()
        };
        InstallStateStore.WriteJsonAtomic(layout.JournalFile, journal);
        var realized = new List<InstalledShortcut>();
        foreach (var (s, lnk) in resolved)
        {
            var target = TargetOf(s);
            if (!File.Exists(target))
            {
                warnings.Add($"Shortcut {s.Name}: target {target} not installed — not created.");
                host.Log.Warn(warnings[^1]);
                continue;
            }
            host.Shortcuts.Create(lnk, target, arguments: null, Path.GetDirectoryName(target), target);
            realized.Add(new InstalledShortcut(Path.GetFileNameWithoutExtension(lnk), lnk, null));
        }
        // The state file is written last of the install steps. Until the journal is deleted in
        // Commit, a rollback still replaces it with the saved copy.
        InstallStateStore.Write(layout.StateFile, state with { Shortcuts = realized });
        host.Log.Info($"State written: {state.Product} {state.Edition} {state.Version}, install id {state.InstallId}.");
    }

    public void Commit()
    {
        // Old shortcuts whose path the new state also owns are kept. Only those the new version
        // dropped are deleted.
        var keep = File.Exists(layout.StateFile)
            ? InstallStateStore.Read(layout.StateFile).Shortcuts.Select(s => s.Path).ToHashSet(StringComparer.OrdinalIgnoreCase)
            : [];
        foreach (var p in ResolveShortcuts(installed?.Shortcuts ?? Array.Empty<InstalledShortcut>(), host.Folders)
            .Where(p => !keep.Contains(p)))
        {
            TryDelete(p);
        }
        var oldKey = installed?.UninstallKey;
        // This runs only when the key changed. With the same key, the entry Finish just wrote is
        // the live one.
        if (oldKey is not null && !string.Equals(oldKey, newUninstallKey, StringComparison.OrdinalIgnoreCase))
        {
            host.Uninstall.Remove(oldKey);
        }
        File.Delete(layout.JournalFile); // the commit: from here the old version is gone
        RemoveEmptyFolders(layout.InstallDir, oldFiles, removeRoot: false);
        try { Directory.Delete(backup, recursive: true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { host.Log.Warn($"Backup {backup} not removed: {ex.Message}"); } // best-effort
    }

    public void Rollback()
    {
        if (journal is null)
        {
            return;
        }
        try { Restore(layout, journal, host); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            host.Log.Error($"Restoring the previous version failed ({ex.Message}); the journal is kept and retried at the next start.", ex);
        }
    }

    /// <summary>
    /// What startup and rollback both do: the new files that were moved in go back to staging, the backup moves
    /// back over the install folder, install.json and the state file are replaced AFTER the backup is back
    /// (the old state must not be able to point at the new version), the uninstall entry and the shortcuts
    /// the old state did not own go, and the journal file is removed last. All idempotent — the recovery
    /// itself may crash anywhere and the next run finishes it.
    /// </summary>
    public static void Restore(InstallLayout layout, ApplyJournal journal, InstallerHost host)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(journal);
        ArgumentNullException.ThrowIfNull(host);

        foreach (var file in journal.NewFiles)
        {
            var dest = Path.Combine(layout.InstallDir, file.Rel);
            // If the staged copy is gone and the destination exists, this run moved the file in.
            // If the staged copy is still there, the move never happened, and the destination
            // holds the old file or nothing, so it is left for the backup step. The file goes back
            // to staging rather than away, so a restore that runs again after a crash finds it
            // staged and leaves the old file that the backup step put back.
            if (!File.Exists(file.Staged) && File.Exists(dest)) // already moved in
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file.Staged)!);
                File.Move(dest, file.Staged);
            }
        }
        var copies = Path.Combine(journal.BackupDir, JournalCopies);
        if (Directory.Exists(journal.BackupDir))
        {
            foreach (var src in Directory.EnumerateFiles(journal.BackupDir, "*", SearchOption.AllDirectories))
            {
                // The separator is appended so that only entries inside the journal-copy folder
                // are skipped, and a sibling path merely starting with the same name is still
                // restored.
                if (src.StartsWith(copies + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    continue; // the journal's own copies, handled below
                }
                var dest = Path.Combine(layout.InstallDir, Path.GetRelativePath(journal.BackupDir, src));
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                // Overwrite makes a repeated restore harmless when an earlier attempt crashed
                // between moves.
                File.Move(src, dest, overwrite: true);
            }
        }
        // This runs only after the backup is back in place, so the restored state never describes
        // files that are not there.
        RestoreCopy(Path.Combine(copies, "state.json"), layout.StateFile);
        RestoreCopy(Path.Combine(copies, "install.json"), layout.InstallInfoFile);
        try
        {
            var previous = journal.PreviousUninstallEntry;
            if (previous is not null)
            {
                host.Uninstall.Write(previous);
                // When the old and new keys match, the entry just written is the restored one, and
                // removing the key would erase it.
                if (!string.Equals(previous.Key, journal.UninstallKey, StringComparison.OrdinalIgnoreCase))
                {
                    host.Uninstall.Remove(journal.UninstallKey);
                }
            }
            else
            {
                host.Uninstall.Remove(journal.UninstallKey);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        { host.Log.Warn($"Uninstall entry {journal.UninstallKey} not restored: {ex.Message}"); }
        foreach (var id in journal.CreatedShortcuts)
        {
            TryDelete(id);
        }

        RemoveEmptyFolders(layout.InstallDir, journal.NewFiles.Select(f => f.Rel), journal.Fresh);
        File.Delete(layout.JournalFile); // after the file work: a crash in here re-does the whole restore
        // On a fresh install, the installer and install folders go only if nothing else is left in
        // them.
        if (journal.Fresh)
        {
            TryDeleteEmpty(layout.InstallerDir);
            TryDeleteEmpty(layout.InstallDir);
        }
        try { Directory.Delete(journal.BackupDir, recursive: true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { host.Log.Warn($"Backup {journal.BackupDir} not removed: {ex.Message}"); }
        host.Log.Info($"Restored {journal.PreviousVersion ?? "(nothing installed)"}: {journal.NewFiles.Count} new file(s) removed, backup moved back.");
    }

    internal static IEnumerable<(ManifestShortcut Item, string Path)> ShortcutPaths(
        ManifestShortcut s, IKnownFolders folders)
    {
        var file = s.Name + ".lnk";
        if (s.Locations.Contains(ShortcutLocations.StartMenu))
        {
            yield return (s, Path.Combine(folders.StartMenuPrograms, file));
        }
        if (s.Locations.Contains(ShortcutLocations.Desktop))
        {
            yield return (s, Path.Combine(folders.Desktop, file));
        }
    }

    internal static IEnumerable<string> ResolveShortcuts(IEnumerable<InstalledShortcut> shortcuts, IKnownFolders folders)
    {
        foreach (var s in shortcuts)
        {
            if (!string.IsNullOrEmpty(s.Path))
            {
                yield return s.Path!;
                continue;
            }
            // A shortcut with neither path nor location is taken to be in the Start menu.
            var location = s.Location ?? "StartMenu";
            if (location.Contains("StartMenu", StringComparison.OrdinalIgnoreCase))
            {
                yield return Path.Combine(folders.StartMenuPrograms, s.Name + ".lnk");
            }
            if (location.Contains("Desktop", StringComparison.OrdinalIgnoreCase))
            {
                yield return Path.Combine(folders.Desktop, s.Name + ".lnk");
            }
        }
    }

    private void MoveToBackup(string rel)
    {
        var src = Path.Combine(layout.InstallDir, rel);
        if (!File.Exists(src))
        {
            return;
        }
        var dest = Path.Combine(backup, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        // No overwrite, because the backup was emptied in Begin and each rel reaches this point at
        // most once with a file still present. After the first move the source is gone, so a
        // repeated rel returns early above.
        File.Move(src, dest, overwrite: false);
    }

    /// <summary>
    /// Integer division rounds down; for example, sizes of 2,000,000 and 1,000,000 bytes give
    /// 3,000,000 / 1024 = 2929 KB.
    /// </summary>
    private static long EstimateSizeKb(InstallState state) => state.Packages.Sum(p => p.Size) / 1024;

    private static void CopyIfExists(string from, string to)
    {
        if (File.Exists(from))
        {
            File.Copy(from, to, overwrite: true);
        }
    }

    private static void RestoreCopy(string copy, string dest)
    {
        if (File.Exists(copy))
        {
            File.Copy(copy, dest, overwrite: true);
        }
        else if (File.Exists(dest))
        {
            File.Delete(dest); // this run created it; the state after the rollback is "nothing"
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* best-effort */ }
    }

    /// <summary>
    /// From the innermost folder up to (and maybe including) <paramref name="root"/>, every folder gets the
    /// attempt of a delete — one that still holds something is left alone.
    /// </summary>
    internal static void RemoveEmptyFolders(string root, IEnumerable<string> relFiles, bool removeRoot)
    {
        var full = Path.GetFullPath(root);
        foreach (var dir in relFiles
            .Select(f => Path.GetDirectoryName(Path.Combine(full, f))!)
            .SelectMany(d => Parents(d))
            .Where(d => d.Length > full.Length && d.StartsWith(full, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(d => d.Length))
        {
            TryDeleteEmpty(dir);
        }
        if (removeRoot)
        {
            TryDeleteEmpty(full);
        }
    }

    private static void TryDeleteEmpty(string dir)
    {
        try
        {
            if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
            {
                Directory.Delete(dir);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* best-effort */ }
    }

    private string TargetOf(ManifestShortcut s) => Path.Combine(layout.InstallDir, s.Target.Replace('/', '\\'));

    private IEnumerable<(ManifestShortcut Item, string Path)> ShortcutPathsFor(ManifestShortcut s)
        => ShortcutPaths(s, host.Folders);

    internal static IEnumerable<string> Parents(string dir)
    {
        for (string? d = dir; d is not null; d = Path.GetDirectoryName(d))
        {
            yield return d;
        }
    }
}
