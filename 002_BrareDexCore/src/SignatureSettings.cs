using System.Buffers.Binary;
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;

namespace BrareDex.Core;

/// <summary>
/// Reads settings stamped into the Authenticode signature held in the PE certificate table,
/// under <see cref="Oid"/>.
/// </summary>
public static partial class SignatureSettings
{
    /// <summary>The attribute OID under which the settings are stamped.</summary>
    public const string Oid = "1.3.6.1.4.1.67398.1.1";

    private const int MaxTableBytes = 1 << 20;   // the bound is against a lying size field

    /// <summary>
    /// The settings JSON, else <c>null</c>. The file is opened fully shared.
    /// </summary>
    public static string? TryRead(string exePath)
    {
        if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath)) return null;
        try
        {
            using var stream = new FileStream(exePath, FileMode.Open, FileAccess.Read,
                                              FileShare.ReadWrite | FileShare.Delete);
            return TryRead(stream);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// The settings JSON held by the signer attribute <see cref="Oid"/> of the PE's PKCS#7 signature
    /// (signed or unsigned), as the attribute's string value; <c>null</c> for anything else, never a throw.
    /// </summary>
    public static string? TryRead(Stream exe)
    {
        ArgumentNullException.ThrowIfNull(exe);
        try
        {
            if (Table(exe) is not { } pkcs7) return null;
            var cms = new SignedCms();
            cms.Decode(pkcs7);
            var value = cms.SignerInfos.Cast<SignerInfo>()
                .SelectMany(s => s.SignedAttributes.Cast<CryptographicAttributeObject>().Concat(s.UnsignedAttributes.Cast<CryptographicAttributeObject>()))
                .Where(a => a.Oid.Value == Oid)
                .SelectMany(a => a.Values.Cast<AsnEncodedData>())
                .FirstOrDefault();
            return value is null ? null : new AsnReader(value.RawData, AsnEncodingRules.DER).ReadCharacterString(UniversalTagNumber.UTF8String);
        }
        catch (Exception e) when (e is CryptographicException or AsnContentException or IOException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>The PKCS#7 bytes of the first certificate table entry of a PE stream; else <c>null</c>.</summary>
    private static byte[]? Table(Stream exe)
    {
        if (exe.Length < 64) return null;

        // Only the first 4 KiB is read, so a PE header offset pointing further in is rejected.
        var head = new byte[Math.Min(exe.Length, 4096)];
        exe.Seek(0, SeekOrigin.Begin);
        exe.ReadExactly(head);

        if (head[0] != 'M' || head[1] != 'Z') return null;              // not a PE
        var peOff = BinaryPrimitives.ReadInt32LittleEndian(head.AsSpan(0x3C));
        // The 26-byte bound leaves room for the signature and COFF header plus the magic word read
        // at optAt.
        if (peOff < 0x40 || peOff > head.Length - 26 || !head.AsSpan(peOff, 4).SequenceEqual("PE\0\0"u8)) return null;

        var optAt = peOff + 24;                                // + PE sig + COFF file header
        // The optional-header magic tells PE32 apart from PE32+.
        var magic = BinaryPrimitives.ReadUInt16LittleEndian(head.AsSpan(optAt));
        var dirAt = magic switch
        {
            0x10B => optAt + 96,                               // PE32
            0x20B => optAt + 112,                              // PE32+
            _ => -1,
        };

        var attrOff = dirAt + 4 * 8;                           // data directories [4] = Certificate Table
        // An unknown magic makes dirAt -1; that is tested here, before any read at attrOff.
        if (dirAt < 0 || attrOff + 8 > head.Length) return null;

        var pos = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(attrOff));   // a FILE OFFSET, not an RVA
        var size = BinaryPrimitives.ReadInt32LittleEndian(head.AsSpan(attrOff + 4));
        // Size is capped at 1 MiB and the table must fit inside the stream, so pos + size never
        // goes past the end.
        if (size is < 9 or > MaxTableBytes || pos == 0 || pos + size > exe.Length) return null;

        var table = new byte[size];
        exe.Seek(pos, SeekOrigin.Begin);
        exe.ReadExactly(table);

        // WIN_CERTIFICATE { dwLength, wRevision, wCertificateType }; the PKCS#7 follows the 8-byte header.
        var certLen = BinaryPrimitives.ReadInt32LittleEndian(table);   // attacker-controlled, never sizes a read unchecked
        // Revision 0x0200 and type 0x0002 mark the entry as holding PKCS#7 signed data; any other
        // entry gives null.
        if (certLen >= 9/*hdr8 + ≥1tlv*/ && certLen <= size
            && BinaryPrimitives.ReadUInt16LittleEndian(table.AsSpan(4)) == 0x0200
            && BinaryPrimitives.ReadUInt16LittleEndian(table.AsSpan(6)) == 0x0002)
            return table[8..certLen];
        return null;
    }
}
