// Stand-in for the downloads server's signing: makes its own P-256 key and signs ES256 JWS
// (the general JSON serialization; see the README). The tests sign with this same code.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using BrareDex.Core.Contracts;

namespace BrareDex.Stubs;

public sealed class JwsSigner : IDisposable
{
    private readonly ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public JwsSigner(string kid = "downloads-stub-1") => Kid = kid;

    public string Kid { get; }

    /// <summary>The public half, as <c>/keys</c> serves it.</summary>
    public PublicJwk PublicJwk
    {
        get
        {
            var q = key.ExportParameters(includePrivateParameters: false).Q;
            return new PublicJwk("EC", "P-256", Base64Url.EncodeToString(q.X), Base64Url.EncodeToString(q.Y), Kid, "sig", "ES256");
        }
    }

    /// <summary>An envelope carrying <paramref name="payload"/>.</summary>
    public string Sign(byte[] payload, string typ) => Envelope(payload, typ, detached: false);

    /// <summary>A detached signature: the envelope without "payload".</summary>
    public string SignDetached(byte[] payload, string typ) => Envelope(payload, typ, detached: true);

    private string Envelope(byte[] payload, string typ, bool detached)
    {
        var header = new JsonObject { ["alg"] = "ES256", ["kid"] = Kid, ["typ"] = typ };
        var encodedHeader = Base64Url.EncodeToString(Encoding.UTF8.GetBytes(header.ToJsonString()));
        var encodedPayload = Base64Url.EncodeToString(payload);
        var signature = key.SignData(Encoding.ASCII.GetBytes(encodedHeader + "." + encodedPayload),
            HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        var envelope = new JsonObject();
        if (!detached) envelope["payload"] = encodedPayload;
        envelope["signatures"] = new JsonArray(new JsonObject
        {
            ["protected"] = encodedHeader,
            ["signature"] = Base64Url.EncodeToString(signature),
        });
        return envelope.ToJsonString();
    }

    public void Dispose() => key.Dispose();
}
