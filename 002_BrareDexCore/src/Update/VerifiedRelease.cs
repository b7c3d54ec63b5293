using BrareDex.Core.Contracts;

namespace BrareDex.Core.Update;

/// <summary>
/// A release the gatekeeper accepted: the signed latest.json, the edition manifest it points at,
/// the manifest's exact bytes and its signature.
/// </summary>
public sealed record VerifiedRelease(EditionLatest Latest, ManifestV3 Manifest, byte[] ManifestBytes, string ManifestSignature)
{
    /// <summary>The version the resolver may promote to: the verified <see cref="Manifest"/>'s one.</summary>
    public string Version => Manifest.Version;
}
