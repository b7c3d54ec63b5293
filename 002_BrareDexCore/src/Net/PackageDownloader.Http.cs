using System.Net;
using System.Net.Http.Headers;

namespace BrareDex.Core.Net;

public sealed partial class PackageDownloader
{
    /// <summary>
    /// One GET of <paramref name="url"/> into <paramref name="part"/>, resuming from its length with
    /// <c>Range</c>: 206 appends, 200 starts over. A URL that refuses the request (4xx) gives
    /// <see cref="Outcome.NextUrl"/>; a 5xx or a transport fault throws, so the caller's retry runs.
    /// No byte past the package's size is written.
    /// </summary>
    private async Task<Outcome> TryOnceAsync(
        string url, string part, PackageBlob package, IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        var have = File.Exists(part) ? new FileInfo(part).Length : 0L;
        if (have > package.Size)
        {
            File.Delete(part);
            have = 0;
        }
        if (have == package.Size && have > 0)
        {
            return Outcome.Complete; // nothing left to ask for; the caller checks the bytes
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.UserAgent.ParseAdd(InstallerInfo.UserAgent);
        if (have > 0)
        {
            request.Headers.Range = new RangeHeaderValue(have, null);
        }
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if ((int)response.StatusCode is >= 400 and < 500)
        {
            _log.Warn($"{package.Id}: {url} answered {(int)response.StatusCode} — trying the next URL.");
            return Outcome.NextUrl;
        }
        response.EnsureSuccessStatusCode();

        var resumed = response.StatusCode == HttpStatusCode.PartialContent;
        if (!resumed)
        {
            have = 0; // a whole answer replaces whatever the partial held
        }
        await using var file = new FileStream(part, resumed ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None);
        await using var body = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        var buffer = new byte[81920];
        int read;
        while (have < package.Size && (read = await body.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            var take = (int)Math.Min(read, package.Size - have);
            await file.WriteAsync(buffer.AsMemory(0, take), ct).ConfigureAwait(false);
            have += take;
            progress?.Report(new DownloadProgress(package.Id, have, package.Size));
        }
        if (have < package.Size)
        {
            throw new IOException($"the answer ended at {have} of {package.Size} bytes.");
        }
        return Outcome.Complete;
    }
}
