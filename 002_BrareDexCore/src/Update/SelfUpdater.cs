using System.Diagnostics;
using BrareDex.Core.Contracts;
using BrareDex.Core.Install;
using BrareDex.Core.IO;
using BrareDex.Core.Net;
using BrareDex.Core.Platform;
using BrareDex.Core.Trust;

namespace BrareDex.Core.Update;

/// <summary>
/// The self-update: before installing or updating a product, make sure the installer
/// itself is at least the <c>minInstallerVersion</c> the edition demands. The installer is a
/// package on the wire — the release carries it as <c>.installer/bin</c>. It is downloaded,
/// extracted into the versioned <c>installer/self/&lt;version&gt;</c> tree, checked against
/// <c>minInstallerVersion</c>, and the caller hands the run over to that executable.
/// </summary>
public sealed class SelfUpdater
{
    private readonly IKnownFolders _folders;
    private readonly ILog _log;

    public SelfUpdater(IKnownFolders folders, ILog log)
    {
        _folders = folders;
        _log = log;
    }

    /// <summary>
    /// Downloads the installer package the release carries, extracts it, and returns the path
    /// of its BrareDex.exe. Throws <see cref="InstallerError.InstallerTooOld"/> when
    /// the release carries no <c>.installer/bin</c> package, the package has no executable, or its
    /// binary is older than the release's own <c>minInstallerVersion</c>.
    /// </summary>
    public async Task<string> PrepareAsync(ManifestV3 manifest, IPackageSource source, IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(source);

        ManifestTreePackage package = manifest.Packages.FirstOrDefault(p => p.Id.Equals(ManifestRulesV3.InstallerPackageId, StringComparison.OrdinalIgnoreCase))
            ?? throw new InstallerException(InstallerError.InstallerTooOld,
                $"{manifest.Version} needs installer {manifest.MinInstallerVersion} but carries no '.installer/bin' package.");

        string selfDir = Path.Combine(InstallLayout.InstallerHome(_folders), "self", manifest.Version);
        string archive = Path.Combine(selfDir, "installer" + PackageFormats.Extension(package.Format));
        string tree = Path.Combine(selfDir, "bin");

        // The archive is fetched into the versioned self directory, so each installer version gets
        // its own tree.
        await source.FetchAsync(PackageBlob.Of(package), PackageRole.Package, archive, progress, ct).ConfigureAwait(false);
        // A tree left by an earlier attempt at the same version is removed first, so stale files
        // cannot mix with the fresh extraction.
        if (Directory.Exists(tree))
        {
            Directory.Delete(tree, recursive: true);
        }

        await ArchiveExtractor.ExtractAsync(archive, package.Format, tree, progress: null, ct).ConfigureAwait(false);
        // The first match anywhere in the extracted tree is taken, so the package may nest the
        // executable in a subfolder.
        string exe = Directory.EnumerateFiles(tree, InstallerExeName, SearchOption.AllDirectories).FirstOrDefault()
            ?? throw new InstallerException(InstallerError.InstallerTooOld, $"The '.installer/bin' package has no {InstallerExeName}.");

        // The installer's own version is its assembly metadata; the manifest's minInstallerVersion
        // is the gate this extracted binary has to honour.
        string? got = FileVersionInfo.GetVersionInfo(exe).ProductVersion?.Split('+')[0];
        // With no minInstallerVersion, any executable found is accepted, even one whose version
        // cannot be parsed.
        string? min = manifest.MinInstallerVersion;
        // An unparseable ProductVersion fails the gate whenever a minimum exists. Build metadata
        // after '+' was already dropped, so "2.1.0+abc" compares as 2.1.0.
        if (min is not null && !(ReleaseVersion.TryParse(got, out ReleaseVersion? gotVersion) && gotVersion >= ReleaseVersion.Parse(min)))
        {
            throw new InstallerException(InstallerError.InstallerTooOld,
                $"The '.installer/bin' package holds installer {got}, the release needs {min}.");
        }

        _log.Info($"Self-update: installer {got} ready at {exe} (this one is {InstallerInfo.Version}).");
        return exe;
    }

    /// <summary>The installer's own executable inside the self area.</summary>
    public const string InstallerExeName = "BrareDex.exe";
}
