using BrareDex.Core.Contracts;
using BrareDex.Core.IO;
using BrareDex.Core.Platform;

namespace BrareDex.Core.Net;

/// <summary>Downloads one package into the staging folder – resuming where possible – and verifies its bytes.</summary>
/// <remarks>
/// The bytes are judged by their SHA-256, not by their size and not by which URL served them.
/// The size is checked as well, but only as the cheaper, earlier question – both must hold, because a file of
/// the right size with the wrong content is exactly the corruption this exists to refuse.
/// </remarks>
public sealed partial class PackageDownloader
{
    private readonly HttpClient _http;
    private readonly DownloadOptions _options;
    private readonly ILog _log;

    /// <summary>
    /// Creates a new <see cref="PackageDownloader"/>.
    /// </summary>
    /// <param name="http">The pre-configured <see cref="HttpClient"/> used for all requests.</param>
    /// <param name="options">Download tuning options (attempts per URL, retry delay).</param>
    /// <param name="log">Logger receiving per-attempt progress and warning messages.</param>
    public PackageDownloader(HttpClient http, DownloadOptions options, ILog log)
    {
        _http = http;
        _options = options;
        _log = log;
    }

    /// <summary>
    /// Downloads <paramref name="package"/> to <paramref name="destination"/>, walking the priority-ordered URL
    /// list until one serves bytes whose size and SHA-256 match the manifest, keeping any partial between attempts,
    /// and verifying the bytes before they are moved to the destination.
    /// </summary>
    public async Task DownloadAsync(
        PackageBlob package, string destination, IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(package);
        // The staging folder may not exist on a first run.
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);

        // A previous run's file that already matches costs nothing and downloads nothing.
        if (File.Exists(destination))
        {
            if (await MatchesAsync(destination, package, ct).ConfigureAwait(false))
            {
                _log.Info($"{package.Id}: already in staging, hash OK — not downloaded again.");
                progress?.Report(new DownloadProgress(package.Id, package.Size, package.Size));
                return;
            }

            _log.Warn($"{package.Id}: the staged file does not match the manifest — downloading again.");
            // The mismatching file is removed so it can never be mistaken for a verified package
            // later.
            File.Delete(destination);
        }

        var part = destination + ".part";
        foreach (var url in package.Urls) // priority order, never reordered
        {
            var freshRetryUsed = false;
            for (int attempt = 1; attempt <= _options.AttemptsPerUrl; attempt++)
            {
                ct.ThrowIfCancellationRequested();
                // The resume offset is taken before the attempt, so a later mismatch can tell a
                // resumed download from a whole one.
                var startedAt = File.Exists(part) ? new FileInfo(part).Length : 0L;
                try
                {
                    var outcome = await TryOnceAsync(url, part, package, progress, ct).ConfigureAwait(false);
                    // Moving on keeps the partial, so the next URL can resume from it.
                    if (outcome == Outcome.NextUrl) break; // this URL would not take the request – move on

                    if (await MatchesAsync(part, package, ct).ConfigureAwait(false))
                    {
                        // The destination only ever receives bytes that passed both checks.
                        File.Move(part, destination, overwrite: true);
                        _log.Info($"{package.Id}: {package.Size} bytes from {url}, SHA-256 OK.");
                        return;
                    }

                    // The wrong bytes – never trusted, never kept.
                    File.Delete(part);
                    // A mismatch after resuming may come from stale bytes in the old partial, so
                    // one whole-file retry is allowed per URL before giving up on it; a mismatch
                    // on a whole file goes straight to the next URL.
                    if (startedAt > 0 && !freshRetryUsed)
                    {
                        _log.Warn($"{package.Id}: SHA-256 mismatch after resuming at {startedAt} — downloading again from {url}.");
                        freshRetryUsed = true;
                        // Undoing the increment keeps the whole-file retry from using up one of
                        // the URL's attempts.
                        attempt--; // one whole-file retry costs no more than this attempt would have
                        continue;
                    }

                    _log.Error($"{package.Id}: SHA-256 mismatch from {url} — bytes discarded, trying the next URL.");
                    break;
                }
                catch (Exception ex) when (IsTransient(ex) && !ct.IsCancellationRequested)
                {
                    // The partial survives a transient failure, so the next attempt resumes from
                    // its length.
                    var partLength = File.Exists(part) ? new FileInfo(part).Length : 0L;
                    _log.Warn($"{package.Id}: attempt {attempt}/{_options.AttemptsPerUrl} from {url} stopped at {partLength}/{package.Size} bytes: {ex.Message}");
                    if (attempt < _options.AttemptsPerUrl)
                    {
                        // No delay follows the last attempt for a URL, because the next URL or the
                        // final failure comes straight after.
                        await Task.Delay(_options.RetryDelay(attempt), ct).ConfigureAwait(false);
                    }
                }
            }
        }

        // The partial is kept, so the next run resumes instead of starting over.
        throw new InstallerException(
            InstallerError.DownloadFailed,
            $"{package.Id}: no URL delivered the expected bytes ({string.Join(", ", package.Urls)}).")
            { Subject = package.Id };
    }

    /// <summary>
    /// Cancellation looks transient here too, so the filter also checks the caller's token; only a
    /// timeout-style cancellation is retried.
    /// </summary>
    private static bool IsTransient(Exception ex) =>
        ex is HttpRequestException or IOException or TimeoutException or OperationCanceledException;

    /// <summary>Size first, then SHA-256 – the hash is read only when the size matches.</summary>
    private static async Task<bool> MatchesAsync(string path, PackageBlob package, CancellationToken ct) =>
        new FileInfo(path).Length == package.Size
        && string.Equals(await Hashing.Sha256FileAsync(path, ct).ConfigureAwait(false), package.Sha256, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Complete means bytes were written and still need checking; NextUrl skips the check entirely.
    /// </summary>
    private enum Outcome
    {
        Complete,
        NextUrl,
    }
}
