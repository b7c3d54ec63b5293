namespace BrareDex.Core.IO;

using System.Security.Cryptography;

/// <summary>Streaming SHA-256 over a file – never loads the whole package into memory.</summary>
public static class Hashing
{
    /// <summary>Returns the lower-case hex SHA-256 of the file’s full content.</summary>
    /// <remarks>One bounded buffer; works unchanged on a large file.</remarks>
    public static async Task<string> Sha256FileAsync(string path, CancellationToken ct)
    {
        // The 1 MiB buffer bounds memory however large the file is, and sharing for reading lets
        // other readers stay open.
        var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 1024 * 1024,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        await using (fs.ConfigureAwait(false))
        {
            var hash = await SHA256.HashDataAsync(fs, ct).ConfigureAwait(false);
            // Lower-case hex; the downloader compares it case-insensitively, so a manifest written
            // in upper case still matches.
            return Convert.ToHexStringLower(hash);
        }
    }
}
