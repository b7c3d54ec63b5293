// Stand-in for the product's downloads server (see the README), answering only at
// http://127.0.0.1:<port>/.
// It serves a releases folder laid out as <product>/<edition>/<version>/manifest.json plus the
// package files, under /files/; an edition folder may hold latest.json ({"version", "rollback"})
// to name the version it offers. Every answer is computed from the folder and the request.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using BrareDex.Core;
using BrareDex.Core.Contracts;

namespace BrareDex.Stubs;

public sealed class DownloadsServer : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly string root;

    public DownloadsServer(string releasesRoot, int port)
    {
        root = Path.GetFullPath(releasesRoot);
        BaseUri = new Uri($"http://127.0.0.1:{port}/");
        listener.Prefixes.Add(BaseUri.AbsoluteUri);
        listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public Uri BaseUri { get; }

    public JwsSigner Signer { get; } = new();

    /// <summary>How long a latest answer stays valid after it is issued.</summary>
    public TimeSpan AnswerLifetime { get; set; } = TimeSpan.FromHours(1);

    /// <summary>Every request as "path[ range]", in arrival order.</summary>
    public ConcurrentQueue<string> Requests { get; } = new();

    /// <summary>The URL of a file in the releases folder.</summary>
    public string FileUrl(string relativePath) => BaseUri.AbsoluteUri + "files/" + relativePath.Replace('\\', '/');

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            _ = Task.Run(() => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        var path = Uri.UnescapeDataString(request.Url!.AbsolutePath);
        Requests.Enqueue(path + (request.Headers["Range"] is { } range ? " " + range : string.Empty));
        try
        {
            response.Headers["Date"] = DateTimeOffset.UtcNow.ToString("r");
            if (path == "/keys")
                Write(response, 200, JsonSerializer.SerializeToUtf8Bytes(new JsonWebKeySet([Signer.PublicJwk]), ContractJson.Options));
            else if (path == "/editions/latest")
                Latest(request, response);
            else if (path.StartsWith("/files/", StringComparison.Ordinal))
                File(path["/files/".Length..], request, response);
            else
                Write(response, 404, []);
        }
        catch (Exception e) when (e is IOException or HttpListenerException or JsonException)
        {
            Console.Error.WriteLine($"{path}: {e.Message}");
            try { Write(response, 500, []); } catch (Exception) { /* the client is gone */ }
        }
        finally
        {
            try { response.Close(); } catch (Exception) { /* the client is gone */ }
        }
    }

    private void Latest(HttpListenerRequest request, HttpListenerResponse response)
    {
        var q = request.QueryString;
        var (product, edition, installId) = (q["product"] ?? string.Empty, q["edition"] ?? string.Empty, q["installId"] ?? string.Empty);
        var editionDir = Inside(Path.Combine(product, edition));
        if (editionDir is null || !Directory.Exists(editionDir))
        {
            Write(response, 404, []);
            return;
        }
        var pinned = Path.Combine(editionDir, "latest.json");
        var (version, rollback) = System.IO.File.Exists(pinned)
            ? JsonSerializer.Deserialize<Pin>(System.IO.File.ReadAllBytes(pinned), ContractJson.Options) is { } pin ? (pin.Version, pin.Rollback) : (null, false)
            : (Directory.EnumerateDirectories(editionDir)
                .Where(d => System.IO.File.Exists(Path.Combine(d, "manifest.json")))
                .Select(d => ReleaseVersion.TryParse(Path.GetFileName(d), out var v) ? v : null)
                .OfType<ReleaseVersion>().Max()?.ToString(), false);
        var manifestPath = version is null ? null : Path.Combine(editionDir, version, "manifest.json");
        if (manifestPath is null || !System.IO.File.Exists(manifestPath))
        {
            Write(response, 404, []);
            return;
        }
        if (q["currentVersion"] == version && !rollback)
        {
            Write(response, 304, []);
            return;
        }
        var bytes = System.IO.File.ReadAllBytes(manifestPath);
        var manifest = JsonSerializer.Deserialize<ManifestV3>(bytes, ContractJson.Options)!;
        var now = DateTimeOffset.UtcNow;
        var latest = new EditionLatest(product, edition, version!, manifest.Mandatory, manifest.MinInstallerVersion, rollback,
            FileUrl($"{product}/{edition}/{version}/manifest.json"), Convert.ToHexStringLower(SHA256.HashData(bytes)), bytes.Length,
            new Dictionary<string, string>(), installId, now, now + AnswerLifetime);
        var envelope = Signer.Sign(JsonSerializer.SerializeToUtf8Bytes(latest, ContractJson.Options), "ixveren-latest+json");
        Write(response, 200, System.Text.Encoding.UTF8.GetBytes(envelope));
    }

    /// <summary>A file of the releases folder, resumable with <c>Range</c>; <c>x.sig</c> is x's detached signature.</summary>
    private void File(string relative, HttpListenerRequest request, HttpListenerResponse response)
    {
        var path = Inside(relative);
        if (path is not null && path.EndsWith(".sig", StringComparison.Ordinal) && System.IO.File.Exists(path[..^4]))
        {
            var signature = Signer.SignDetached(System.IO.File.ReadAllBytes(path[..^4]), "ixveren-manifest+json");
            Write(response, 200, System.Text.Encoding.UTF8.GetBytes(signature));
            return;
        }
        if (path is null || !System.IO.File.Exists(path))
        {
            Write(response, 404, []);
            return;
        }
        var bytes = System.IO.File.ReadAllBytes(path);
        var range = request.Headers["Range"];
        if (range is null || !range.StartsWith("bytes=", StringComparison.Ordinal))
        {
            Write(response, 200, bytes);
            return;
        }
        var bounds = range["bytes=".Length..].Split('-');
        var from = long.Parse(bounds[0]);
        var to = bounds.Length > 1 && bounds[1].Length > 0 ? Math.Min(long.Parse(bounds[1]), bytes.Length - 1) : bytes.Length - 1;
        if (from >= bytes.Length || from > to)
        {
            response.Headers["Content-Range"] = $"bytes */{bytes.Length}";
            Write(response, 416, []);
            return;
        }
        response.Headers["Content-Range"] = $"bytes {from}-{to}/{bytes.Length}";
        Write(response, 206, bytes[(int)from..(int)(to + 1)]);
    }

    /// <summary>The full path of a relative one when it stays inside the releases folder; else null.</summary>
    private string? Inside(string relative)
    {
        var full = Path.GetFullPath(Path.Combine(root, relative));
        return full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal) ? full : null;
    }

    private static void Write(HttpListenerResponse response, int status, byte[] body)
    {
        response.StatusCode = status;
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body);
    }

    public void Dispose()
    {
        listener.Close();
        Signer.Dispose();
    }

    /// <summary>An edition's latest.json: the version it offers, and whether that is a rollback.</summary>
    private sealed record Pin(string Version, bool Rollback);
}
