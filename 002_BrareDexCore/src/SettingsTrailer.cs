using System.Buffers.Binary;
using System.Text;

namespace BrareDex.Core;

/// <summary>
/// Reads settings JSON appended after the end of the executable, laid out as
/// <c>[json][len:u32][magic:8]</c>.
/// </summary>
public static class SettingsTrailer
{
    /// <summary>The magic that marks it. 8 bytes, newline-terminated.</summary>
    private static readonly byte[] Magic = "IISETv1\n"u8.ToArray();

    /// <summary>
    /// Refuses past this rather than allocating what a corrupt length field says.
    /// </summary>
    public const int MaxJsonBytes = 64 * 1024;

    /// <summary>The fixed part: <c>[len:u32][magic:8]</c>.</summary>
    private const int FooterBytes = 12;

    /// <summary>
    /// The embedded settings, if there are any; <c>null</c> when the file is missing, unreadable
    /// or carries no trailer.
    /// </summary>
    public static string? TryRead(string exePath)
    {
        if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath)) return null;

        // Fully shared: another process may hold the file open.
        try
        {
            using var stream = new FileStream(exePath, FileMode.Open, FileAccess.Read,
                                              FileShare.ReadWrite | FileShare.Delete);
            return TryRead(stream);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// The embedded JSON, or <c>null</c> for any file that is not one of ours.
    /// </summary>
    public static string? TryRead(Stream exe)
    {
        ArgumentNullException.ThrowIfNull(exe);
        // The file needs at least one JSON byte in front of the 12-byte footer.
        if (exe.Length < FooterBytes + 1) return null;

        Span<byte> footer = stackalloc byte[FooterBytes];

        // The footer is read from the end, so trailing data from any other writer fails the magic
        // check below.
        exe.Seek(-FooterBytes, SeekOrigin.End);
        exe.ReadExactly(footer);

        // [len:u32][magic]: the magic comes last.
        if (!footer[4..].SequenceEqual(Magic)) return null;

        var length = BinaryPrimitives.ReadUInt32LittleEndian(footer);
        // A zero length is turned away as well, so an empty payload is never returned.
        if (length > MaxJsonBytes || length == 0) return null;          // not ours, or already corrupt
        // For example, in a 100-byte file the JSON can be at most 88 bytes before the footer.
        if (length > exe.Length - FooterBytes) return null;     // the length field is lying

        var json = new byte[length];
        // The seek goes back from the end past the footer and then the JSON length, landing at the
        // first JSON byte.
        exe.Seek(-FooterBytes - length, SeekOrigin.End);
        exe.ReadExactly(json);

        // Invalid UTF-8 throws instead of becoming replacement characters, so a corrupt payload
        // gives null.
        try { return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(json); }
        catch (DecoderFallbackException) { return null; }
    }
}
