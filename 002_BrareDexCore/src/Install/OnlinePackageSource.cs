/*
 * Provides packages for an install by downloading each one from the product's update server.
 * FetchAsync hands the package, destination path, progress and cancellation straight to the
 * PackageDownloader, and IsOffline reports false.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using BrareDex.Core.Contracts;
using BrareDex.Core.Net;

namespace BrareDex.Core.Install;

/// <summary>Live: every file comes from the product's update server.</summary>
public sealed class OnlinePackageSource : IPackageSource
{
    public OnlinePackageSource(PackageDownloader downloader)
    {
        this.downloader = downloader;
    }

    public bool IsOffline
    {
        get
        {
        return false;
        }
    }

    public Task FetchAsync(PackageBlob package, PackageRole role, string destination,
                           IProgress<DownloadProgress> progress, CancellationToken ct)
    {
        // The role is not passed on; package and setup files are downloaded the same way.
        return downloader.DownloadAsync(package, destination, progress, ct);
    }

    private readonly PackageDownloader downloader;
}
