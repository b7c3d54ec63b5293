using System.Formats.Tar;
using System.IO.Compression;

namespace BrareDex.Core.IO;

/// <summary>Unpacks one package into its archive folder, and refuses to step outside it.</summary>
/// <remarks>
/// A zip entry copies straight to its file and a tar.br package is read as a stream,
/// so memory stays flat however large the package is.
/// The containment check happens before a single byte of an entry is written.
/// </remarks>
public static class ArchiveExtractor
{
    /// <summary>
    /// Unpacks <paramref name="archive"/> (already verified against its manifest hash)
    /// into <paramref name="destination"/>. Returns one relative path per installed file.
    /// </summary>
    /// <param name="format">The manifest's format string – <c>"zip"</c> or <c>"tar.br"</c>.</param>
    public static Task<IReadOnlyList<string>> ExtractAsync(
        string archive, string format, string destination, IProgress<double>? progress, CancellationToken ct) =>
        Task.Run<IReadOnlyList<string>>(() =>
        {
            // The format string must match exactly; any other spelling or case is refused.
            switch (format)
            {
                case "zip": return ExtractZip(archive, destination, progress, ct);
                case "tar.br": return ExtractTarBrotli(archive, destination, progress, ct);
                default:
                    throw new InstallerException(
                        InstallerError.ExtractionFailed, $"Unknown package format '{format}'.");
            }
        }, ct);

    private static List<string> ExtractZip(
        string archive, string destination, IProgress<double>? progress, CancellationToken ct)
    {
        var root = Root(destination);
        var installed = new List<string>();
        try
        {
            using var zip = ZipFile.OpenRead(archive);
            // At least 1, so an empty archive cannot divide by zero.
            var total = Math.Max(1, zip.Entries.Count);
            var done = 0;
            foreach (var entry in zip.Entries)
            {
                ct.ThrowIfCancellationRequested();
                // Zip names folders by a trailing slash; either slash is accepted because archives
                // written on different systems differ.
                var isFolder = entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\');
                var target = Inside(root, entry.FullName, archive, isFolder);
                if (isFolder)
                {
                    Directory.CreateDirectory(target);
                }
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    // Refusing to overwrite turns a duplicate entry name into a failure instead of
                    // a silent replacement.
                    entry.ExtractToFile(target, overwrite: false);
                    // Paths are relative to the root so the list holds no machine-specific prefix.
                    installed.Add(Path.GetRelativePath(root, target));
                }

                progress?.Report(++done * 100d / total);
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            throw new InstallerException(InstallerError.ExtractionFailed,
                $"Extracting {Path.GetFileName(archive)} failed: {ex.Message}", ex);
        }

        return installed;
    }

    private static List<string> ExtractTarBrotli(
        string archive, string destination, IProgress<double>? progress, CancellationToken ct)
    {
        var root = Root(destination);
        var installed = new List<string>();
        try
        {
            using var file = new FileStream(archive, FileMode.Open, FileAccess.Read, FileShare.Read,
                bufferSize: 1024 * 1024, FileOptions.SequentialScan);
            using var brotli = new BrotliStream(file, CompressionMode.Decompress);
            using var tar = new TarReader(brotli, leaveOpen: false);
            // Progress follows compressed bytes read, since the number of tar entries is not known
            // in advance.
            var length = Math.Max(1L, file.Length);
            TarEntry? entry;
            while ((entry = tar.GetNextEntry()) is not null)
            {
                ct.ThrowIfCancellationRequested();
                var isFolder = entry.EntryType is TarEntryType.Directory;
                var target = Inside(root, entry.Name, archive, isFolder);
                switch (entry.EntryType)
                {
                    case TarEntryType.Directory:
                        Directory.CreateDirectory(target);
                        break;
                    case TarEntryType.RegularFile:
                    case TarEntryType.V7RegularFile:
                    case TarEntryType.ContiguousFile:
                        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                        entry.ExtractToFile(target, overwrite: false);
                        installed.Add(Path.GetRelativePath(root, target));
                        break;
                    // Pax headers carry attributes for the entry after them, so they are skipped
                    // rather than refused.
                    case TarEntryType.ExtendedAttributes:       // pax headers: attributes only, never an item
                    case TarEntryType.GlobalExtendedAttributes:
                        break;
                    default:
                        // A link or device inside a package can point outside of it – none of them are allowed in.
                        throw new InstallerException(InstallerError.ExtractionFailed,
                            $"{Path.GetFileName(archive)}: entry '{entry.Name}' is a {entry.EntryType} — only files and folders are allowed.");
                }

                // The file stream reads ahead in a buffer, so its position can run past the data
                // used; the cap keeps the report at 100.
                progress?.Report(Math.Min(100d, file.Position * 100d / length));
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException
                                        or FormatException)
        {
            throw new InstallerException(InstallerError.ExtractionFailed,
                $"Extracting {Path.GetFileName(archive)} failed: {ex.Message}", ex);
        }

        progress?.Report(100);
        return installed;
    }

    private static string Root(string destination)
    {
        var root = Path.GetFullPath(destination);
        Directory.CreateDirectory(root);
        // The trailing separator is what makes the prefix test in Inside exact.
        return root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;
    }

    /// <summary>
    /// The entry's place on disk, when that place is inside <paramref name="root"/> – otherwise
    /// <see cref="InstallerError.ExtractionFailed"/>, before the entry writes a single byte.
    /// </summary>
    private static string Inside(string root, string entryName, string archive, bool isFolder)
    {
        // A rooted name or one holding a colon is mapped to the empty string, which then always
        // fails the containment test below.
        var target = string.IsNullOrEmpty(entryName) || Path.IsPathRooted(entryName) || entryName.Contains(':')
            ? string.Empty
            : Path.GetFullPath(Path.Combine(root, entryName));
        // A folder entry naming the root itself, such as "./", is accepted as the root rather than
        // refused for being no longer than it.
        if (isFolder && (string.Equals(target, root, StringComparison.OrdinalIgnoreCase)
                         || string.Equals(target + Path.DirectorySeparatorChar, root, StringComparison.OrdinalIgnoreCase)))
        {
            return root;
        }

        // The root ends with a separator, so a prefix test cannot accept a sibling like "app2" for
        // root "app"; a target no longer than the root is the root itself or outside it.
        if (target.Length <= root.Length || !target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
        {
            throw new InstallerException(InstallerError.ExtractionFailed,
                $"{Path.GetFileName(archive)}: entry '{entryName}' points outside the target folder — package refused.");
        }

        return target;
    }
}
