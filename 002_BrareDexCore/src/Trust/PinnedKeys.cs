using BrareDex.Core.Contracts;

namespace BrareDex.Core.Trust;

/// <summary>
/// One embedded publisher key: its key id and the P-256 public point coordinates.
/// </summary>
public sealed record PinnedKey(string Kid, string X, string Y)
{
    /// <summary>
    /// Key type, curve, use and algorithm are fixed here, so a pinned key can only ever stand for
    /// an ES256 P-256 signing key.
    /// </summary>
    public JwsKey ToJwsKey()
        => Jws.FromJwk(new PublicJwk("EC", "P-256", X, Y, Kid, "sig", "ES256"));
}

/// <summary>
/// Offline public keys embedded in the installer (spec §4).
/// </summary>
public static class PinnedKeys
{
    /// <summary>
    /// The production publisher signing public key (P-256). The corresponding private key is not
    /// present in the installer source tree.
    /// </summary>
    public static readonly PinnedKey Production2026 = new(
        Kid: "downloads-prod-2026-1",
        X: "BjhgyY6oSbHEKO9l_ALHv68lSDa55pS8ewhQUcte_3o",
        Y: "YE8K1H8fkvrSmjIZ_09m_kaTKgzID-O3Cxc9haQ7gpo");

    /// <summary>
    /// ALWAYS FALSE as shipped: staging admission is COMPILED OUT of this build.
    /// </summary>
    public const bool TrustsStaging = false;

    /// <summary>All installer-embedded P-256 publisher verification keys.</summary>
    public static IReadOnlyList<PinnedKey> All { get; } = [Production2026];

    /// <summary>The JwsKey set the installer trusts: one per pinned key.</summary>
    public static IReadOnlyList<JwsKey> CreateTrusted()
        => All.Select(static k => k.ToJwsKey()).ToArray();

    /// <summary>
    /// True when <paramref name="key"/> loads as a 256-bit EC public key.
    /// </summary>
    public static bool IsValidPoint(PinnedKey key)
    {
        ArgumentNullException.ThrowIfNull(key);
        try
        {
            // The key is disposed after the size check, because ToJwsKey builds a new key on every
            // call.
            using var ecdsa = key.ToJwsKey().Key;
            return ecdsa.KeySize == 256;
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            // Coordinates that are not on the curve, or that are badly encoded, fail here and
            // return false instead of throwing.
            return false;
        }
    }
}

/// <summary>One downloads-server "edition latest" request (spec §6.3.2).</summary>
public sealed record EditionLatestRequest(string Product, string Edition, string InstallId);
