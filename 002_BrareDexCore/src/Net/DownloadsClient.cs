using System.Net;

namespace BrareDex.Core.Net;

/// <summary>The signed latest answer as it came off the wire, with the response's own <c>Date</c>.</summary>
public sealed record FetchedLatest(string Envelope, DateTimeOffset? ServerDate);

/// <summary>
/// The downloads server's protocol: <c>/editions/latest</c> and plain GETs of the manifest and its
/// signature. Nothing here is trusted; <see cref="Trust.UpdateVerifier"/> judges what it returns.
/// </summary>
public sealed class DownloadsClient
{
    /// <summary>A latest answer is a small signed document; a bigger one is not ours.</summary>
    private const int MaxEnvelopeBytes = 64 * 1024;

    private readonly HttpClient _http;
    private readonly Uri _baseUri;

    public DownloadsClient(HttpClient http, Uri baseUri)
    {
        _http = http;
        _baseUri = baseUri;
    }

    /// <summary>
    /// The edition's latest envelope; null on 304 (<paramref name="currentVersion"/> is already the
    /// latest). 404 is <see cref="InstallerError.NoRelease"/>, no answer <see cref="InstallerError.ServerUnreachable"/>.
    /// </summary>
    public async Task<FetchedLatest?> GetEditionLatestAsync(string product, string edition, string installId,
        string? currentVersion, string installerVersion, CancellationToken ct)
    {
        var query = $"product={Uri.EscapeDataString(product)}&edition={Uri.EscapeDataString(edition)}"
                    + $"&installId={Uri.EscapeDataString(installId)}&installerVersion={Uri.EscapeDataString(installerVersion)}"
                    + (currentVersion is null ? string.Empty : $"&currentVersion={Uri.EscapeDataString(currentVersion)}");
        var url = _baseUri.AbsoluteUri.TrimEnd('/') + "/editions/latest?" + query;
        using var response = await SendAsync(url, ct).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NotModified)
        {
            return null;
        }
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            throw new InstallerException(InstallerError.NoRelease, $"{product}/{edition}: the server has no release.")
                { Subject = edition };
        }
        var body = await ReadAsync(response, url, MaxEnvelopeBytes, ct).ConfigureAwait(false);
        return new FetchedLatest(System.Text.Encoding.UTF8.GetString(body), response.Headers.Date);
    }

    /// <summary>The body of <paramref name="url"/>, refused when it is longer than <paramref name="maxBytes"/>.</summary>
    public async Task<byte[]> GetBytesAsync(string url, long maxBytes, CancellationToken ct)
    {
        using var response = await SendAsync(url, ct).ConfigureAwait(false);
        return await ReadAsync(response, url, maxBytes, ct).ConfigureAwait(false);
    }

    private async Task<HttpResponseMessage> SendAsync(string url, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.UserAgent.ParseAdd(InstallerInfo.UserAgent);
        try
        {
            return await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException
                                   || (ex is OperationCanceledException && !ct.IsCancellationRequested))
        {
            throw new InstallerException(InstallerError.ServerUnreachable, $"{url}: {ex.Message}", ex);
        }
    }

    private static async Task<byte[]> ReadAsync(HttpResponseMessage response, string url, long maxBytes, CancellationToken ct)
    {
        // A server error is passing; any other refusal names a file the server does not have.
        if (!response.IsSuccessStatusCode)
        {
            throw new InstallerException((int)response.StatusCode >= 500 ? InstallerError.ServerUnreachable : InstallerError.DownloadFailed,
                $"{url}: HTTP {(int)response.StatusCode}.") { Subject = url };
        }
        using var copy = new MemoryStream();
        try
        {
            await using var body = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            var buffer = new byte[16384];
            int read;
            while ((read = await body.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                if (copy.Length + read > maxBytes)
                {
                    throw new InstallerException(InstallerError.DownloadFailed, $"{url}: more than the {maxBytes} bytes expected.")
                        { Subject = url };
                }
                copy.Write(buffer, 0, read);
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            throw new InstallerException(InstallerError.ServerUnreachable, $"{url}: {ex.Message}", ex);
        }
        return copy.ToArray();
    }
}
