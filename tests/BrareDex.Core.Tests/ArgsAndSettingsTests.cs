using System.Buffers.Binary;
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace BrareDex.Core.Tests;

public sealed class ArgsAndSettingsTests
{
    [Fact]
    public void TheCommandLineParsesAndRendersBack()
    {
        // Option names match case-insensitively. "--channel stable" stands for edition "release",
        // and the later "--edition beta" replaces it. "--with x" is parsed but is not rendered
        // back by ToCommandLine.
        var args = InstallerArgs.Parse(["--UPDATE", "--product", "Demo", "--channel", "stable", "--edition", "beta",
            "--install-dir", @"C:\My Apps\Demo\", "--with", "x", "--relaunched"]);

        Assert.Equal(new InstallerArgs(InstallerMode.Update, "Demo", "beta", @"C:\My Apps\Demo\", null, true, false), args);
        // The trailing backslash of the install dir is dropped before quoting. Under Windows
        // argument rules, a backslash right before the closing quote would escape that quote.
        Assert.Equal("--update --product Demo --edition beta --install-dir \"C:\\My Apps\\Demo\" --relaunched", args.ToCommandLine());
        Assert.Equal("release", InstallerArgs.Parse(["/uninstall", "--channel", "stable"]).Edition);
        Assert.Equal(InstallerMode.Uninstall, InstallerArgs.Parse(["/uninstall"]).Mode);
    }

    /// <summary>
    /// Each pair breaks one rule. An unknown channel is refused, edition values are case-sensitive,
    /// an option needs its value, and a bare word is not an argument.
    /// </summary>
    [Theory]
    [InlineData("--channel", "nightly")]
    [InlineData("--edition", "Beta")]
    [InlineData("--update", "--product")]
    [InlineData("--update", "--relaunched")]
    [InlineData("stray", "--relaunched")]
    public void ABadCommandLineIsRefused(string first, string second) =>
        Assert.Throws<ArgumentException>(() => InstallerArgs.Parse([first, second]));

    [Fact]
    public void SettingsAreReadFromTheExeTrailer()
    {
        var json = """{"product":"Demo","edition":"release","companyName":"Ixlabs","baseUrl":"https://downloads.example/"}""";
        // The trailer is read from the end of the stream, so whatever program bytes come before it
        // do not matter.
        var settings = EmbeddedSettings.Parse(SettingsTrailer.TryRead(new MemoryStream(Trailer("MZ program bytes", json))));

        Assert.Equal(new EmbeddedSettings("Demo", "release", "Ixlabs", "https://downloads.example/"), settings);
        Assert.Null(SettingsTrailer.TryRead(new MemoryStream(Encoding.UTF8.GetBytes("MZ no trailer at all, just code"))));
        // Each unsafe value is dropped to null on its own: a path-like product, a drive-like
        // company name, a URL carrying credentials. The valid edition survives.
        var hostile = EmbeddedSettings.Parse("""{"product":"..\\x","edition":"release","companyName":"C:","baseUrl":"https://u:p@evil/"}""");
        Assert.Equal(new EmbeddedSettings(null, "release", null, null), hostile);
        // Unparseable JSON yields all-null settings instead of throwing.
        Assert.Equal(new EmbeddedSettings(null, null, null, null), EmbeddedSettings.Parse("{ torn"));
    }

    [Fact]
    public void SettingsAreReadFromTheSignedPeAttribute()
    {
        var json = """{"product":"Demo","baseUrl":"http://127.0.0.1:5080/"}""";
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var cert = new CertificateRequest("CN=Ixlabs test", key, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        var cms = new SignedCms(new ContentInfo([1, 2, 3]));
        cms.ComputeSignature(new CmsSigner(cert));
        var value = new AsnWriter(AsnEncodingRules.DER);
        value.WriteCharacterString(UniversalTagNumber.UTF8String, json);
        // CMS unsigned attributes are not covered by the signature, so the JSON can be attached
        // after signing. It is stored as a DER UTF8String.
        cms.SignerInfos[0].AddUnsignedAttribute(new AsnEncodedData(SignatureSettings.Oid, value.Encode()));
        var path = Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(path, Pe(cms.Encode()));
            Assert.Equal(json, SignatureSettings.TryRead(path));
            // A lone DER INTEGER in place of PKCS#7 data must read as null, not throw.
            File.WriteAllBytes(path, Pe([0x30, 0x03, 0x02, 0x01, 0x01]));
            Assert.Null(SignatureSettings.TryRead(path));
        }
        finally
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// Layout: program, UTF-8 JSON, 4-byte little-endian JSON length, then the 8-byte "IISETv1\n"
    /// marker last.
    /// </summary>
    private static byte[] Trailer(string program, string json)
    {
        var body = Encoding.UTF8.GetBytes(json);
        var length = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(length, (uint)body.Length);
        return [.. Encoding.UTF8.GetBytes(program), .. body, .. length, .. "IISETv1\n"u8];
    }

    /// <summary>A PE32+ header whose certificate table holds one WIN_CERTIFICATE with <paramref name="pkcs7"/>.</summary>
    private static byte[] Pe(byte[] pkcs7)
    {
        // e_lfanew at 0x3C points to the PE signature at 0x40. The optional header follows the
        // 20-byte COFF header at 0x58, and 0x20B marks PE32+. Its data directories start 0x70
        // later at 0xC8, so entry 4, the certificate table, is at 0xE8. WIN_CERTIFICATE holds its
        // length, revision 0x0200 and type 0x0002 (PKCS signed data), then the blob at 0x208.
        var pe = new byte[0x200 + 8 + pkcs7.Length];
        "MZ"u8.CopyTo(pe);
        BinaryPrimitives.WriteInt32LittleEndian(pe.AsSpan(0x3C), 0x40);
        "PE\0\0"u8.CopyTo(pe.AsSpan(0x40));
        BinaryPrimitives.WriteUInt16LittleEndian(pe.AsSpan(0x58), 0x20B);
        BinaryPrimitives.WriteUInt32LittleEndian(pe.AsSpan(0xE8), 0x200);
        BinaryPrimitives.WriteInt32LittleEndian(pe.AsSpan(0xEC), 8 + pkcs7.Length);
        BinaryPrimitives.WriteInt32LittleEndian(pe.AsSpan(0x200), 8 + pkcs7.Length);
        BinaryPrimitives.WriteUInt16LittleEndian(pe.AsSpan(0x204), 0x0200);
        BinaryPrimitives.WriteUInt16LittleEndian(pe.AsSpan(0x206), 0x0002);
        pkcs7.CopyTo(pe.AsSpan(0x208));
        return pe;
    }
}
