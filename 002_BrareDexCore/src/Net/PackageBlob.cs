using BrareDex.Core.Contracts;

namespace BrareDex.Core.Net;

/// <summary>One download as the manifest describes it: a tree package or a setup package alike.</summary>
public sealed record PackageBlob(string Id, long Size, string Sha256, string Format, IReadOnlyList<string> Urls)
{
    public static PackageBlob Of(ManifestTreePackage p) => new(p.Id, p.Size, p.Sha256, p.Format, p.Urls);

    public static PackageBlob Of(ManifestSetupPackage p) => new(p.Id, p.Size, p.Sha256, p.Format, p.Urls);
}

/// <summary>Bytes of one package received so far, of its total.</summary>
public sealed record DownloadProgress(string PackageId, long Received, long Total);

/// <summary>How hard the downloader tries each URL before it moves on to the next.</summary>
public sealed record DownloadOptions
{
    public int AttemptsPerUrl { get; init; } = 3;

    /// <summary>The pause after the first failed attempt; it doubles with each further one.</summary>
    public TimeSpan FirstRetryDelay { get; init; } = TimeSpan.FromSeconds(2);

    public TimeSpan RetryDelay(int attempt) => FirstRetryDelay * Math.Pow(2, attempt - 1);
}

/// <summary>The archive formats <see cref="IO.ArchiveExtractor"/> reads, and their file extensions.</summary>
public static class PackageFormats
{
    public static string Extension(string format) => format switch
    {
        "zip" => ".zip",
        "tar.br" => ".tar.br",
        _ => throw new InstallerException(InstallerError.ExtractionFailed, $"Unknown package format '{format}'."),
    };
}
