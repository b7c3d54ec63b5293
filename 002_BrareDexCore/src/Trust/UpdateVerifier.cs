using System.Security.Cryptography;
using System.Text.Json;
using BrareDex.Core.Contracts;

namespace BrareDex.Core.Trust;

/// <summary>
/// The trust boundary, reduced to pure checks over bytes — no network, no clock reads beyond the one
/// the caller hands in. *Every* refusal is explicit and named, and nothing downstream of it sees bytes
/// that failed it.
///
/// • Signed answers only: a bare <see cref="EditionLatest"/> is refused at the verifier's front door,
///   because only a signed answer can say what key signed it.
/// • The latest answer names not only the manifest's hash but its <i>size</i> — the download is bounded
///   in bytes, not just in content — and is rejected if it is already expired (a replayed answer).
/// • Platform and other installer-owned environment decisions belong to the application. Update Core
///   keeps its trust checks byte-oriented and does not inspect or carry platform identifiers.
/// </summary>
public sealed class UpdateVerifier
{
    private readonly IReadOnlyList<JwsKey> trusted;
    private readonly TimeProvider clock;

    /// <summary>
    /// Tolerance applied only to diagnostics, never to validity. An answer that is still inside this
    /// period after its stated expiry is more plausibly a wrong clock than a replay: the replay defence
    /// stands exactly (a replayed answer is older than any such window), but the user is then told it
    /// is their machine's clock rather than that their update is expired.
    /// </summary>
    static readonly TimeSpan FreshTolerance = TimeSpan.FromMinutes(10);

    public UpdateVerifier(IReadOnlyList<JwsKey> trusted, TimeProvider clock)
    {
        this.trusted = trusted;
        this.clock = clock;
    }

    /// <summary>
    /// Verifies the JWS over <c>/editions/latest</c>, then the request binding, then the expiry. Every
    /// refusal is named and nothing downstream sees bytes that failed it: pointed at the wrong product's
    /// key it says so, rather than claiming the document was tampered with. <paramref name="responseDate"/>
    /// is the response's own <c>Date</c>, used only to tell an expired answer from a wrong clock.
    /// </summary>
    public EditionLatest VerifyEditionLatest(string envelopeJson, EditionLatestRequest request, DateTimeOffset? responseDate)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Verification and refusal are separate passes: VerifyEnvelope returns null on any
        // failure, and Refuse then reopens the raw JSON only to name the reason.
        var payload = Jws.VerifyEnvelope(envelopeJson, "ixveren-latest+json", trusted)
            ?? throw Refuse("latest: ", envelopeJson, "ixveren-latest+json");

        EditionLatest? latest;
        try
        {
            latest = JsonSerializer.Deserialize<EditionLatest>(payload, ContractJson.Options);
        }
        catch (JsonException ex)
        {
            // A wrong-shaped payload under the right signature — a client refusal, never a crash.
            throw new InstallerException(InstallerError.LatestMismatch, $"latest: signed payload is not a latest answer ({ex.Message}).");
        }
        // ManifestSize must be positive because CheckBound later compares the downloaded length to
        // it exactly; a zero or negative size could otherwise bound nothing.
        if (latest is null
            || string.IsNullOrEmpty(latest.Version)
            || string.IsNullOrEmpty(latest.ManifestUrl)
            || string.IsNullOrEmpty(latest.Edition)
            || latest.ManifestSize <= 0
            || !IsSha256Hex(latest.ManifestSha256))
        {
            throw new InstallerException(InstallerError.LatestMismatch, "latest: signed payload is incomplete.");
        }

        // Expiry is checked before the request binding, so an expired answer for the wrong edition
        // reports expiry or a wrong clock, not a mismatch.
        CheckExpiry(latest.IssuedUtc, latest.ExpiresUtc, responseDate);

        // The embedded request is covered by this same signature. Bind it to the actual query that
        // found the response, so a valid answer for one edition/install cannot be presented for another.
        if (!string.Equals(latest.Product, request.Product, StringComparison.OrdinalIgnoreCase))
            throw Mismatch("product", request.Product, latest.Product);
        if (!string.Equals(latest.Edition, request.Edition, StringComparison.OrdinalIgnoreCase))
            throw Mismatch("edition", request.Edition, latest.Edition);
        // A null installId on both sides compares equal, so an answer carrying no install id only
        // matches a request that also has none.
        if (!string.Equals(latest.InstallId, request.InstallId, StringComparison.OrdinalIgnoreCase))
            throw Mismatch("installId", request.InstallId ?? "(none)", latest.InstallId ?? "(none)");
        // The version is parsed only to reject non-versions; the raw string is what is returned
        // and later compared ordinally against the manifest's version.
        if (!ReleaseVersion.TryParse(latest.Version, out _))
            throw new InstallerException(InstallerError.LatestMismatch, $"latest: '{latest.Version}' is not a version.");

        return latest;
    }

    /// <summary>
    /// Verifies the manifest against the signed answer: the bytes must be exactly the file the answer
    /// names (length and SHA-256 first, then the signature), the manifest must satisfy the schema 3 rules,
    /// and it must commit to the product, edition and version the answer promised. These are byte and
    /// contract checks, not policy decisions.
    /// </summary>
    public ManifestV3 VerifyManifestV3(ReadOnlySpan<byte> manifestBytes, string signatureJson, EditionLatest latest)
    {
        ArgumentNullException.ThrowIfNull(latest);
        // Length and hash are checked before any signature or parse work, so bytes of the wrong
        // size are never handed to the JWS code or the JSON parser.
        CheckBound(manifestBytes, latest.ManifestSize, latest.ManifestSha256);

        var manifest = VerifySignedManifestV3(manifestBytes, signatureJson);

        // Product and edition compare case-insensitively like the request binding, but the version
        // must match exactly, ordinal and case-sensitive.
        if (!string.Equals(manifest.Product, latest.Product, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(manifest.Edition, latest.Edition, StringComparison.OrdinalIgnoreCase)
            || manifest.Version != latest.Version)
        {
            throw new InstallerException(InstallerError.ManifestInvalid,
                $"manifest: {manifest.Product} {manifest.Edition} {manifest.Version} is not what latest named ({latest.Product} {latest.Edition} {latest.Version}).");
        }

        return manifest;
    }

    /// <summary>Verifies a manifest without an answer to bind it to (the offline / cached path).</summary>
    public ManifestV3 VerifySignedManifestV3(ReadOnlySpan<byte> manifestBytes, string signatureJson)
    {
        // The signature against the pinned keys first, before any byte is parsed.
        if (!Jws.VerifyDetached(manifestBytes, signatureJson, "ixveren-manifest+json", trusted))
            throw Refuse("manifest.json.sig: ", signatureJson, "ixveren-manifest+json");

        ManifestV3? manifest;
        try
        {
            manifest = JsonSerializer.Deserialize<ManifestV3>(manifestBytes, ContractJson.Options);
        }
        catch (JsonException ex)
        {
            throw new InstallerException(InstallerError.ManifestInvalid, $"manifest: not a schema 3 manifest ({ex.Message}).");
        }

        if (manifest is null)
            throw new InstallerException(InstallerError.ManifestInvalid, "manifest: empty.");

        // Schema rules run only after the signature passed, so validation never reports on
        // unsigned content.
        ManifestRulesV3.Validate(manifest);

        // Not signed by any non-staging key: the staging naming rules apply.
        if (!Jws.VerifyDetached(manifestBytes, signatureJson, "ixveren-manifest+json", NonStaging))
            ManifestRulesV3.ValidateStagingNames(manifest);

        return manifest;
    }

    private void CheckExpiry(DateTimeOffset issuedUtc, DateTimeOffset expiresUtc, DateTimeOffset? responseDate)
    {
        var now = clock.GetUtcNow();
        // Strictly later than now is valid; an answer whose expiry equals the current instant is
        // already refused.
        if (expiresUtc > now)
            return;

        // Past its stated expiry. If the server's own date says the answer was issued just now, the
        // likelier cause is this machine's clock, so say that rather than calling it a replay.
        if (responseDate is DateTimeOffset date && (date - issuedUtc).Duration() <= FreshTolerance)
        {
            throw new InstallerException(InstallerError.ClockWrong,
                $"latest: a fresh answer (issued {issuedUtc:u}, server date {date:u}) looks expired to this machine's clock ({now:u}).");
        }

        throw new InstallerException(InstallerError.LatestExpired,
            $"latest: expired at {expiresUtc:u} (now {now:u}) — refused (a replayed answer).");
    }

    /// <summary>
    /// The bytes must be exactly what the answer promised: the length first (cheap, and it bounds the
    /// hash), then the SHA-256 of the same bytes.
    /// </summary>
    static void CheckBound(ReadOnlySpan<byte> manifestBytes, long size, string sha256)
    {
        // A mismatched length throws the same error as a mismatched hash, so callers see one error
        // code for "not the promised file".
        if (manifestBytes.Length != size)
            throw new InstallerException(InstallerError.ManifestHashMismatch,
                $"manifest: {manifestBytes.Length} bytes, the signed latest says {size}.");

        // The hash is compared case-insensitively, so a manifest_sha256 written in upper-case hex
        // still matches this lower-case digest.
        var hash = Convert.ToHexStringLower(SHA256.HashData(manifestBytes));
        if (!string.Equals(hash, sha256, StringComparison.OrdinalIgnoreCase))
            throw new InstallerException(InstallerError.ManifestHashMismatch,
                $"manifest: SHA-256 {hash}, the signed latest says {sha256}.");
    }

    /// <summary>The pinned keys with <c>downloads-staging-*</c> taken out (see <see cref="ManifestRulesV3.ValidateStagingNames"/>).</summary>
    IReadOnlyList<JwsKey>? nonStaging;
    /// <summary>
    /// Cached on first use; the filter runs once because the pinned list never changes after
    /// construction. Only a kid that starts with "downloads-staging-" by ordinal, case-sensitive
    /// comparison is dropped, so a differently cased prefix still counts as non-staging.
    /// </summary>
    IReadOnlyList<JwsKey> NonStaging => nonStaging ??= trusted
        .Where(k => !k.Kid.StartsWith(ManifestRules.StagingKidPrefix, StringComparison.Ordinal))
        .ToArray();

    /// <summary>Hex of exactly 32 bytes – the form <c>latest.manifest_sha256</c> takes.</summary>
    public static bool IsSha256Hex(string? s) =>
        s is not null && s.Length == 64 && s.All(char.IsAsciiHexDigit);

    /// <summary>
    /// Expected is the request side and actual the signed answer, so the message reads "answer says
    /// X, request was Y".
    /// </summary>
    static InstallerException Mismatch(string field, string expected, string actual) =>
        new(InstallerError.LatestMismatch, $"latest: {field} is '{actual}', the request was '{expected}'.");

    /// <summary>
    /// A refusal names what the trust store actually holds: pointed at the wrong product's answer, the
    /// old text claimed the document had been tampered with, which it had not.
    /// </summary>
    InstallerException Refuse(string prefix, string json, string expectedTyp)
    {
        // No key ids at all means the text is not a signed document, which is reported before any
        // typ or key comparison.
        var keyIds = Jws.KeyIds(json);
        if (keyIds.Count == 0)
            return new InstallerException(InstallerError.SignatureInvalid, prefix + "not a signed document (no signatures).");

        var typs = Jws.Types(json);
        // The wrong-typ refusal applies only when every declared typ differs; if any signature
        // carries the expected typ, the failure is reported as a bad signature instead.
        if (typs.Count > 0 && typs.All(t => t != expectedTyp))
            return new InstallerException(InstallerError.WrongDocumentType, $"{prefix}wrong typ ({string.Join(", ", typs)}), expected {expectedTyp}.");

        // Attributable but not verifiable: a forged signature, or a byte that changed after signing.
        var pinned = string.Join(", ", trusted.Select(k => k.Kid));
        // Listing both the signing and the pinned kids lets the operator see whether the answer
        // came from a different product's key rather than being altered.
        return new InstallerException(InstallerError.SignatureInvalid,
            $"{prefix}no valid signature by a pinned key (signed by: {string.Join(", ", keyIds)}; pinned: {pinned}).");
    }
}
