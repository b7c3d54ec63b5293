using BrareDex.Core.Contracts;
using BrareDex.Core.Net;
using BrareDex.Core.Platform;
using BrareDex.Core.Trust;

namespace BrareDex.Core.Update;

/// <summary>
/// The gatekeeper's first half: find out what the origin offers and verify it. It downloads
/// nothing but the two small JSON files.
/// EVERYTHING here returns either a VERIFIED release, null, or an error — the untrusted wire never
/// reaches the caller unverified.
/// </summary>
public sealed class ReleaseResolver
{
    private readonly DownloadsClient _client;
    private readonly UpdateVerifier _verifier;
    private readonly ILog _log;

    public ReleaseResolver(DownloadsClient client, UpdateVerifier verifier, ILog log)
    {
        _client = client;
        _verifier = verifier;
        _log = log;
    }

    /// <summary>
    /// Fetches and verifies the edition's latest release, for install and update alike. Null when the
    /// origin serves the edition's own byte-identical 304 (re-install / no update). Throws a typed
    /// <see cref="InstallerException"/> on every verification failure.
    /// </summary>
    public async Task<VerifiedRelease?> ResolveAsync(string product, string edition, string installId,
        string? currentVersion, CancellationToken ct)
    {
        // A null fetch is the only path that returns null; every other outcome is a verified
        // release or an exception.
        FetchedLatest? fetched = await _client.GetEditionLatestAsync(
            product, edition, installId, currentVersion, InstallerInfo.Version, ct).ConfigureAwait(false);
        if (fetched is null)
        {
            return null; // the edition's own byte-identical 304 — nothing to install or update
        }

        // The envelope is checked against the exact product, edition and install id asked for,
        // plus the server's date, before any field of it is trusted.
        EditionLatest latest = _verifier.VerifyEditionLatest(fetched.Envelope,
            new EditionLatestRequest(product, edition, installId), fetched.ServerDate);
        _log.Info($"latest {product}/{edition}: {latest.Version} (signed, expires {latest.ExpiresUtc:u}, rollback {latest.Rollback}, mandatory {latest.Mandatory}).");

        // The manifest download is capped at the size the signed latest record declares, so a
        // larger body cannot be accepted.
        byte[] manifestBytes = await _client.GetBytesAsync(latest.ManifestUrl, latest.ManifestSize, ct).ConfigureAwait(false);
        // The detached signature sits beside the manifest under a ".sig" suffix and is capped at
        // 64 KiB.
        byte[] sigBytes = await _client.GetBytesAsync(latest.ManifestUrl + ".sig", 64 * 1024, ct).ConfigureAwait(false);
        string sig = System.Text.Encoding.UTF8.GetString(sigBytes);
        // Verification binds these exact bytes to the latest record; the same bytes are kept in
        // the result so nothing re-serializes them.
        ManifestV3 manifest = _verifier.VerifyManifestV3(manifestBytes, sig, latest);
        _log.Info($"manifest {manifest.Product} {manifest.Edition} {manifest.Version}: {manifestBytes.Length} bytes, hash bound to latest, signature OK.");
        return new VerifiedRelease(latest, manifest, manifestBytes, sig);
    }
}
