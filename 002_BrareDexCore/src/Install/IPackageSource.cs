using BrareDex.Core.Contracts;
using BrareDex.Core.Net;

namespace BrareDex.Core.Install;

/// <summary>Delivers a manifest package to a local archive: downloaded from the network, or read from an offline bundle.</summary>
public interface IPackageSource
{
    /// <summary>
    /// True when packages come from an offline bundle rather than the network.
    /// </summary>
    bool IsOffline { get; }

    /// <summary>
    /// Writes the archive to destination; the role tells apart the Main package and the Setup
    /// package.
    /// </summary>
    Task FetchAsync(PackageBlob package, PackageRole role, string destination, IProgress<DownloadProgress>? progress, CancellationToken ct);
}
