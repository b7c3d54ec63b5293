/*
 * Tests the update trust layer: release-version ordering and parsing, verifying a signed
 * latest-version answer and the manifest it points to, the error raised for each kind of untrusted
 * input, and the check on pinned public keys. Each test instance owns one sandbox whose signer
 * makes the documents and whose verifier checks them against a fixed clock. The latest answer
 * carries the manifest's hash and length, so manifest checks take an already verified answer.
 */
using System.Text.Json;
using BrareDex.Core.Contracts;
using BrareDex.Core.Trust;
using BrareDex.Stubs;

namespace BrareDex.Core.Tests;

public sealed class TrustTests : IDisposable
{
    /// <summary>
    /// Disposed in Dispose; xUnit builds a new test instance, and so a new sandbox, for every test.
    /// </summary>
    private readonly Sandbox box = new();
    /// <summary>
    /// A fixed instant lets signed answers expire predictably: they are issued at Now and expire an
    /// hour later.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 12, 1, 12, 0, 0, TimeSpan.Zero);
    private static readonly ManifestV3 Manifest = Release.Manifest("2.0.0", [Release.Package("app", Release.Zip(("app.exe", "v2")))]);
    private static readonly byte[] ManifestBytes = Release.Json(Manifest);
    private static readonly EditionLatestRequest Request = new("Demo", "release", "install-1");

    /// <summary>
    /// Builds an answer whose hash and length match the given manifest bytes, so any change to
    /// those bytes breaks the match. The optional arguments exist so single cases can change one
    /// field or the type header.
    /// </summary>
    private static string Latest(JwsSigner signer, string installId = "install-1", string typ = "ixveren-latest+json", byte[]? manifest = null)
    {
        manifest ??= ManifestBytes;
        var latest = new EditionLatest("Demo", "release", "2.0.0", false, "1.0.0", false, "https://downloads.invalid/manifest.json",
            Release.Sha(manifest), manifest.Length, new Dictionary<string, string>(), installId, Now, Now.AddHours(1));
        return signer.Sign(JsonSerializer.SerializeToUtf8Bytes(latest, ContractJson.Options), typ);
    }

    /// <summary>
    /// Without an argument the clock reads Now; a later time pushes the verifier past the answer's
    /// expiry.
    /// </summary>
    private UpdateVerifier Verifier(DateTimeOffset? at = null) => box.Verifier(new Clock(at ?? Now));

    /// <summary>
    /// Each row checks both &lt; and &gt;=, including numeric before alphanumeric identifiers,
    /// numeric comparison (2 &lt; 10), and a prerelease ranking below its release.
    /// </summary>
    [Theory]
    [InlineData("1.0.0", "1.0.1")]
    [InlineData("1.9.0", "1.10.0")]
    [InlineData("2.0.0-beta.2", "2.0.0-beta.10")]
    [InlineData("2.0.0-alpha", "2.0.0-alpha.1")]
    [InlineData("2.0.0-1", "2.0.0-alpha")]
    [InlineData("3.2.0-draft.1", "3.2.0")]
    public void VersionsOrderAsSemVer(string lower, string higher)
    {
        Assert.True(ReleaseVersion.Parse(lower) < ReleaseVersion.Parse(higher));
        Assert.True(ReleaseVersion.Parse(higher) >= ReleaseVersion.Parse(lower));
    }

    [Fact]
    public void VersionsParseStrictlyAndIgnoreBuildMetadata()
    {
        Assert.Equal(ReleaseVersion.Parse("1.2.3"), ReleaseVersion.Parse("1.2.3+build.7"));
        Assert.Equal("3.2.0-draft.1", ReleaseVersion.Parse("3.2.0-draft.1").ToString());
        // Rejects a missing patch, leading zeros in core or numeric prerelease parts, an empty
        // prerelease, a prefix, empty text and null.
        foreach (var bad in new[] { "1.2", "01.2.3", "1.2.3-", "1.2.3-01", "v1.2.3", "", null })
            Assert.False(ReleaseVersion.TryParse(bad, out _), bad);
    }

    [Fact]
    public void ASignedAnswerAndItsManifestVerify()
    {
        var verifier = Verifier();
        var latest = verifier.VerifyEditionLatest(Latest(box.Signer), Request, Now);
        var manifest = verifier.VerifyManifestV3(ManifestBytes, box.Signer.SignDetached(ManifestBytes, "ixveren-manifest+json"), latest);

        Assert.Equal(("2.0.0", "install-1"), (latest.Version, latest.InstallId));
        Assert.Equal("app", manifest.Packages.Single().Id);
    }

    [Fact]
    public void TheVerifierRefusesWhatItCannotTrust()
    {
        using var stranger = new JwsSigner();   // the same kid, another key
        var sig = box.Signer.SignDetached(ManifestBytes, "ixveren-manifest+json");
        var latest = Verifier().VerifyEditionLatest(Latest(box.Signer), Request, Now);
        var invalid = Manifest with { Install = Manifest.Install with { RootFolder = "..\\Windows" } };
        var invalidBytes = Release.Json(invalid);
        // The same two-hour-late clock gives LatestExpired when the third argument is null and
        // ClockWrong when Now is passed. One appended space is enough to break the manifest hash.
        var cases = new (InstallerError Error, Action Act)[]
        {
            (InstallerError.SignatureInvalid, () => Verifier().VerifyEditionLatest(Latest(stranger), Request, Now)),
            (InstallerError.SignatureInvalid, () => Verifier().VerifyEditionLatest("""{"payload":"e30","signatures":"no"}""", Request, Now)),
            (InstallerError.WrongDocumentType, () => Verifier().VerifyEditionLatest(Latest(box.Signer, typ: "ixveren-manifest+json"), Request, Now)),
            (InstallerError.LatestExpired, () => Verifier(Now.AddHours(2)).VerifyEditionLatest(Latest(box.Signer), Request, null)),
            (InstallerError.ClockWrong, () => Verifier(Now.AddHours(2)).VerifyEditionLatest(Latest(box.Signer), Request, Now)),
            (InstallerError.LatestMismatch, () => Verifier().VerifyEditionLatest(Latest(box.Signer, installId: "install-2"), Request, Now)),
            (InstallerError.ManifestHashMismatch, () => Verifier().VerifyManifestV3([.. ManifestBytes, (byte)' '], sig, latest)),
            (InstallerError.SignatureInvalid, () => Verifier().VerifyManifestV3(ManifestBytes, stranger.SignDetached(ManifestBytes, "ixveren-manifest+json"), latest)),
            (InstallerError.ManifestInvalid, () => Verifier().VerifySignedManifestV3(invalidBytes, box.Signer.SignDetached(invalidBytes, "ixveren-manifest+json"))),
        };
        foreach (var (error, act) in cases)
            Assert.Equal(error, Assert.Throws<InstallerException>(act).Error);
    }

    [Fact]
    public void OnlyTheRealPointIsAValidPinnedKey()
    {
        Assert.True(PinnedKeys.IsValidPoint(PinnedKeys.Production2026));
        // Copying X into Y keeps the format valid but gives a point that fails the check.
        Assert.False(PinnedKeys.IsValidPoint(PinnedKeys.Production2026 with { Y = PinnedKeys.Production2026.X }));
        Assert.False(PinnedKeys.IsValidPoint(PinnedKeys.Production2026 with { X = "not base64url!" }));
    }

    public void Dispose() => box.Dispose();
}
