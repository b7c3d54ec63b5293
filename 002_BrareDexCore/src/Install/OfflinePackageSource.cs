using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using BrareDex.Core.Contracts;
using BrareDex.Core.IO;
using BrareDex.Core.Net;
using BrareDex.Core.Platform;

namespace BrareDex.Core.Install;

/// <summary>
/// Offline: every file comes from a bundle folder on a local or network drive
/// (<c>packages/&lt;sha&gt;</c> + <c>setup/&lt;sha&gt;</c>, each with its format's extension). The size and
/// SHA-256 are checked against the <b>signed manifest</b>, so the same trust rules hold with no server.
/// </summary>
public sealed class OfflinePackageSource : IPackageSource
{
    public OfflinePackageSource(string offlineDir, ILog log)
    {
        this.offlineDir = offlineDir;
        this.log = log;
    }

    public bool IsOffline
    {
        get
        {
        return true;
        }
    }

    /// <summary>The relative file name of a package inside a bundle folder.</summary>
    public static string RelativePath(PackageBlob package, PackageRole role)
    {
        if (package == null)
        throw new ArgumentNullException("package");
        // The path is built from the role and the hash, never the package id, so the bundle is
        // keyed by content.
        return Path.Combine(role == PackageRole.Package ? "packages" : "setup",
            package.Sha256.ToLowerInvariant() + PackageFormats.Extension(package.Format));
    }

    public async Task FetchAsync(PackageBlob package, PackageRole role, string destination,
                                 IProgress<DownloadProgress> progress, CancellationToken ct)
    {
        if (package == null)
        throw new ArgumentNullException("package");
        string source = Path.Combine(offlineDir, RelativePath(package, role));
        // A missing file is reported against the package id, so the failing package is named.
        if (!File.Exists(source))
            throw new InstallerException(InstallerError.OfflineBundleInvalid, "offline bundle: " + source + " is missing.", null) {
                    Subject = package.Id };

        // Size + SHA-256 against the *signed* manifest — never trust the drive's own file names.
        long size = new FileInfo(source).Length;
        string hash = await Hashing.Sha256FileAsync(source, ct).ConfigureAwait(false);
        // The hash is compared ignoring case, because the bundle uses lower-case names while the
        // manifest may use either case.
        if (size != package.Size || !string.Equals(hash, package.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InstallerException(InstallerError.OfflineBundleInvalid,
                string.Format("offline bundle: {0} is {1} bytes / {2}, the signed manifest says {3} / {4}.",
                    package.Id, size, hash, package.Size, package.Sha256), null) {
                    Subject = package.Id };

        // The destination folder may not exist yet on the first fetch into staging.
        Directory.CreateDirectory(Path.GetDirectoryName(destination));
        // Overwrite is allowed, so a leftover download from an earlier run is replaced.
        File.Copy(source, destination, true);
        log.Info(package.Id + ": from the offline bundle, size + SHA-256 OK.");
        if (progress != null)
            progress.Report(new DownloadProgress(package.Id, package.Size, package.Size));
    }

    private readonly ILog log;
    private readonly string offlineDir;
}
