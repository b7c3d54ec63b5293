/*
 * Checks that ArchiveExtractor unpacks zip and Brotli-compressed tar archives into a destination
 * folder and returns the relative paths it wrote. It also checks that entries escaping that folder
 * and unknown formats are refused with ExtractionFailed. Each test builds its archives under a
 * Sandbox temp root, which Dispose deletes afterwards.
 */
using System.Formats.Tar;
using System.IO.Compression;
using BrareDex.Core.IO;

namespace BrareDex.Core.Tests;

public sealed class ExtractTests : IDisposable
{
    private readonly Sandbox box = new();

    [Fact]
    public async Task ZipAndTarBrotliPackagesExtract()
    {
        var zip = Path.Combine(box.Root, "p.zip");
        File.WriteAllBytes(zip, Release.Zip(("bin/app.exe", "z"), ("readme.txt", "r")));
        var tar = TarBrotli(box.Root, w => w.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, "bin/tool.exe")
            { DataStream = new MemoryStream("t"u8.ToArray()) }));

        var fromZip = await ArchiveExtractor.ExtractAsync(zip, "zip", box.Dir("z"), null, CancellationToken.None);
        var fromTar = await ArchiveExtractor.ExtractAsync(tar, "tar.br", box.Dir("t"), null, CancellationToken.None);

        // Expected paths use Path.Combine so the comparison holds whatever directory separator the
        // platform uses, and the assertion is order-sensitive, matching the order the entries were
        // written.
        Assert.Equal([Path.Combine("bin", "app.exe"), "readme.txt"], fromZip);
        Assert.Equal([Path.Combine("bin", "tool.exe")], fromTar);
        Assert.Equal("t", File.ReadAllText(Path.Combine(box.Root, "t", "bin", "tool.exe")));
    }

    [Fact]
    public async Task AnEntryThatPointsOutsideIsRefused()
    {
        var zip = Path.Combine(box.Root, "evil.zip");
        File.WriteAllBytes(zip, Release.Zip(("../evil.txt", "x")));
        var link = TarBrotli(box.Root, w => w.WriteEntry(new PaxTarEntry(TarEntryType.SymbolicLink, "lib") { LinkName = "/etc" }));

        // Three refusals share one output folder: a zip entry climbing out with "..", a tar
        // symbolic link to an absolute path, and a valid zip given the unsupported format name
        // "rar".
        foreach (var (archive, format) in new[] { (zip, "zip"), (link, "tar.br"), (zip, "rar") })
        {
            var e = await Assert.ThrowsAsync<InstallerException>(() =>
                ArchiveExtractor.ExtractAsync(archive, format, box.Dir("out"), null, CancellationToken.None));
            Assert.Equal(InstallerError.ExtractionFailed, e.Error);
        }
        // The escaping zip entry would land at the sandbox root, one level above "out", so its
        // absence shows nothing was written before the refusal.
        Assert.False(File.Exists(Path.Combine(box.Root, "evil.txt")));
    }

    private static string TarBrotli(string dir, Action<TarWriter> write)
    {
        // A fresh GUID name keeps repeated calls in one sandbox from overwriting each other.
        var path = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".tar.br");
        // The using blocks close in reverse order, so the tar writer flushes into Brotli before
        // Brotli finishes its stream and the file closes, and the path is returned only after the
        // archive is complete.
        using (var file = File.Create(path))
        using (var brotli = new BrotliStream(file, CompressionLevel.Fastest))
        using (var tar = new TarWriter(brotli))
            write(tar);
        return path;
    }

    public void Dispose() => box.Dispose();
}
