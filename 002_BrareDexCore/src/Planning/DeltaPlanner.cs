using BrareDex.Core.Contracts;
using BrareDex.Core.State;

namespace BrareDex.Core.Planning;

public sealed record PlannedPackage(
    ManifestTreePackage Package,
    PackageChange Change,
    InstalledPackage? Installed)
{
    /// <summary>The normalised install target. `"."` (or empty) means the install root; otherwise backslash-separated.</summary>
    public string Target => TargetOf(Package.Target);

    /// <summary>Shared so the planner and the state writer cannot drift on what "." means.</summary>
    public static string TargetOf(string target) =>
        target is "." or "" ? string.Empty : target.Replace('/', '\\');
}

public sealed record InstallPlan(
    IReadOnlyList<PlannedPackage> Packages,
    IReadOnlyList<InstalledPackage> Removed,
    bool IsFreshInstall,
    /// <summary>A v1-installed product gets the full tree laid on top of it and adopted; nothing it had is "removed".</summary>
    bool AdoptsV1)
{
    public IEnumerable<PlannedPackage> ToFetch => Packages.Where(p => p.Change is not PackageChange.Unchanged);
    public long DownloadBytes => ToFetch.Sum(p => p.Package.Size);

    public bool HasWork => ToFetch.Any() || Removed.Count > 0;
}

/// <summary>
/// Pure planning: manifest × installed state → what to fetch, what's already there, what to delete. No I/O beyond
/// reading the file system for the repair check, which is injectable.
/// </summary>
public static class DeltaPlanner
{
    /// <summary>
    /// fileExists defaults to File.Exists; tests can pass a stub so the repair check touches no
    /// disk.
    /// </summary>
    public static InstallPlan Plan(ManifestV3 manifest, InstallState? installed, Func<string, bool>? fileExists = null)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        fileExists ??= File.Exists;

        if (installed is null)
            return new InstallPlan([.. manifest.Packages.Select(p => new PlannedPackage(p, PackageChange.Added, null))], [], IsFreshInstall: true, AdoptsV1: false);

        // Every manifest package is marked Changed with no installed counterpart, and Removed
        // stays empty, so nothing from the legacy install is deleted.
        if (installed.IsLegacyV1)
            return new InstallPlan([.. manifest.Packages.Select(p => new PlannedPackage(p, PackageChange.Changed, null))], [], IsFreshInstall: false, AdoptsV1: true);

        // Ids compare case-insensitively; duplicate ids in the installed record make ToDictionary
        // throw.
        var byId = installed.Packages.ToDictionary(p => p.Id, StringComparer.OrdinalIgnoreCase);
        var planned = new List<PlannedPackage>(manifest.Packages.Count);

        foreach (var p in manifest.Packages)
        {
            if (!byId.TryGetValue(p.Id, out var inst))
            {
                planned.Add(new PlannedPackage(p, PackageChange.Added, null));
                continue;
            }

            // Target is normalised before comparing, so "." and "" in the manifest both match an
            // install-root package recorded as empty.
            var unchanged =
                string.Equals(inst.Sha256, p.Sha256, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(inst.Target, PlannedPackage.TargetOf(p.Target), StringComparison.OrdinalIgnoreCase) &&
                inst.Format == p.Format;

            // A different hash, target or format re-lays the package, even if all its files are
            // present.
            if (!unchanged)
            {
                planned.Add(new PlannedPackage(p, PackageChange.Changed, inst));
                continue;
            }

            // Same content, but if our own ledger says a file should be there and it isn't, re-lay it. This only
            // re-fetches the package the manifest already names.
            if (inst.Files.Any(f => !fileExists(Path.Combine(installed.InstallDir, f))))
            {
                planned.Add(new PlannedPackage(p, PackageChange.Repair, inst));
                continue;
            }

            planned.Add(new PlannedPackage(p, PackageChange.Unchanged, inst));
        }

        // Packages in the installed record but absent from the manifest are removed; the
        // comparison is case-insensitive, as in the lookup above.
        var newIds = manifest.Packages.Select(p => p.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var removed = installed.Packages.Where(p => !newIds.Contains(p.Id)).ToArray();

        return new InstallPlan(planned, removed, IsFreshInstall: false, AdoptsV1: false);
    }
}
