/*
 * Drives the online path against a DownloadsServer on a free loopback port, which serves a
 * releases folder laid out by Publish. The tests cover resolving and verifying the latest release,
 * download resume and URL fallback, install then update from the server, and the update checker's
 * timing rules. All HTTP goes through one HttpClient whose Tap handler lets a test inspect or
 * rewrite each response after it arrives. That is how tests alter the manifest mid-resolve or cut
 * a download short.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using BrareDex.Core.Contracts;
using BrareDex.Core.Install;
using BrareDex.Core.Net;
using BrareDex.Core.State;
using BrareDex.Core.Trust;
using BrareDex.Core.Update;
using BrareDex.Stubs;

namespace BrareDex.Core.Tests;

/// <summary>The online path, run against the downloads server's stand-in on 127.0.0.1.</summary>
public sealed class OnlineTests : IDisposable
{
    private readonly Sandbox box = new();
    private readonly DownloadsServer server;
    private readonly Tap tap = new();
    private readonly HttpClient http;
    /// <summary>
    /// A zero first retry delay keeps retried downloads from slowing the tests.
    /// </summary>
    private static readonly DownloadOptions NoWait = new() { FirstRetryDelay = TimeSpan.Zero };

    public OnlineTests()
    {
        server = new DownloadsServer(box.Dir("releases"), FreePort());
        http = new HttpClient(tap);
    }

    private static int FreePort()
    {
        // Port 0 lets the operating system pick an unused port. The tests also use this to build
        // an address where nothing listens.
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    /// <summary>Lays out Demo/&lt;edition&gt;/&lt;version&gt; with its manifest and packages, as the publisher would.</summary>
    private ManifestV3 Publish(string version, bool mandatory = false, params (string Id, byte[] Zip)[] packages)
    {
        // Each package is written as its id plus ".zip" beside manifest.json. app targets the
        // install root and every other package a folder named after its id, with the server's file
        // URL as its only download address.
        var dir = box.Dir($"releases/Demo/release/{version}");
        foreach (var (id, zip) in packages)
            File.WriteAllBytes(Path.Combine(dir, id + ".zip"), zip);
        var manifest = Release.Manifest(version, [.. packages.Select(p =>
            Release.Package(p.Id, p.Zip, p.Id == "app" ? "." : p.Id, null, server.FileUrl($"Demo/release/{version}/{p.Id}.zip")))]) with { Mandatory = mandatory };
        File.WriteAllBytes(Path.Combine(dir, "manifest.json"), Release.Json(manifest));
        return manifest;
    }

    private static readonly (string, byte[]) App1 = ("app", Release.Zip(("app.exe", "v1")));
    private static readonly (string, byte[]) App2 = ("app", Release.Zip(("app.exe", "v2")));
    private static readonly (string, byte[]) Data = ("data", Release.Zip(("readme.txt", "data")));

    /// <summary>A resolver that trusts what the server's <c>/keys</c> names.</summary>
    private async Task<ReleaseResolver> ResolverAsync(Uri? at = null)
    {
        // Trust comes from whatever keys the server lists at /keys.
        var keys = JsonSerializer.Deserialize<JsonWebKeySet>(await http.GetStringAsync(server.BaseUri + "keys"), ContractJson.Options)!;
        return new ReleaseResolver(new DownloadsClient(http, at ?? server.BaseUri),
            new UpdateVerifier([.. keys.Keys.Select(Jws.FromJwk)], TimeProvider.System), box);
    }

    private PackageDownloader Downloader => new(http, NoWait, box);

    [Fact]
    public async Task TheResolverReturnsTheVerifiedRelease()
    {
        Publish("1.0.0", false, App1);
        var published = Publish("1.1.0", false, App2);
        var resolver = await ResolverAsync();

        var release = (await resolver.ResolveAsync("Demo", "release", "install-1", null, CancellationToken.None))!;

        Assert.Equal(("1.1.0", "install-1"), (release.Latest.Version, release.Latest.InstallId));
        // The resolved manifest must equal what was published. The list members are copied across
        // because record equality compares collections by reference.
        Assert.Equal(published, release.Manifest with { Packages = published.Packages, SetupPackages = published.SetupPackages, Steps = published.Steps, Shortcuts = published.Shortcuts });
        Assert.Equal(Release.Json(published), release.ManifestBytes);
        // The detached signature verifies with the server signer's key over the exact bytes
        // served.
        Assert.True(Jws.VerifyDetached(release.ManifestBytes, release.ManifestSignature, "ixveren-manifest+json",
            [Jws.FromJwk(server.Signer.PublicJwk)]));
        // When the current version already equals the latest, the result is null: nothing to
        // offer.
        Assert.Null(await resolver.ResolveAsync("Demo", "release", "install-1", "1.1.0", CancellationToken.None));
    }

    [Fact]
    public async Task TheResolverNamesEachRefusal()
    {
        Publish("1.0.0", false, App1);
        var resolver = await ResolverAsync();
        async Task<InstallerError> Fails(ReleaseResolver r, string edition = "release") =>
            (await Assert.ThrowsAsync<InstallerException>(() => r.ResolveAsync("Demo", edition, "install-1", null, CancellationToken.None))).Error;

        Assert.Equal(InstallerError.NoRelease, await Fails(resolver, "beta"));
        // An address where nothing listens gives ServerUnreachable.
        Assert.Equal(InstallerError.ServerUnreachable, await Fails(await ResolverAsync(new Uri($"http://127.0.0.1:{FreePort()}/"))));
        // The manifest changes on the server after the answer was signed: one byte, or one byte more.
        var manifest = Path.Combine(box.Root, "releases/Demo/release/1.0.0/manifest.json");
        // Replacing one character after /editions/latest has answered keeps the length but breaks
        // the hash, giving ManifestHashMismatch. The second tap appends a byte, changing the
        // length, and that surfaces as DownloadFailed.
        tap.After = (request, _) =>
        {
            if (request.RequestUri!.AbsolutePath == "/editions/latest")
                File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("Demo App", "Demo Apq"));
        };
        Assert.Equal(InstallerError.ManifestHashMismatch, await Fails(resolver));
        tap.After = (request, _) =>
        {
            if (request.RequestUri!.AbsolutePath == "/editions/latest")
                File.AppendAllText(manifest, " ");
        };
        Assert.Equal(InstallerError.DownloadFailed, await Fails(resolver));
    }

    [Fact]
    public async Task ADownloadCutOffMidwayResumesWithRange()
    {
        var manifest = Publish("1.0.0", false, ("big", Release.Zip(("big.bin", new string('x', 200_000)))));
        var blob = PackageBlob.Of(manifest.Packages[0]);
        var cut = false;
        // The first .zip response is swapped for a body holding half its bytes that then fails,
        // forcing the downloader to resume from the midpoint.
        tap.After = (request, response) =>
        {
            if (!cut && request.RequestUri!.AbsolutePath.EndsWith(".zip"))
            {
                cut = true;
                // The whole body is buffered so exactly its first half can be served.
                var bytes = response.Content.ReadAsByteArrayAsync().Result;
                response.Content = new StreamContent(new CutStream(bytes[..(bytes.Length / 2)]));
            }
        };
        var destination = Path.Combine(box.Root, "staging", "big.zip");
        var seen = new List<long>();

        // SyncProgress calls back synchronously, so seen is complete when the await returns;
        // Progress<T> would post callbacks elsewhere.
        await Downloader.DownloadAsync(blob, destination, new SyncProgress(d => seen.Add(d.Received)), CancellationToken.None);

        Assert.Equal(Release.Sha(File.ReadAllBytes(destination)), blob.Sha256);
        // The resumed request asks for the rest: for a blob of N bytes, the logged line ends with
        // "bytes=" followed by N/2 and "-".
        Assert.Contains(server.Requests, r => r.EndsWith($"big.zip bytes={blob.Size / 2}-"));
        Assert.Equal(blob.Size, seen[^1]);
        // The .part file is gone once the download is complete and verified.
        Assert.False(File.Exists(destination + ".part"));
    }

    [Fact]
    public async Task AFailingUrlHandsOnAndWrongBytesAreDiscarded()
    {
        var manifest = Publish("1.0.0", false, App1);
        var good = PackageBlob.Of(manifest.Packages[0]);
        var destination = Path.Combine(box.Root, "staging", "app.zip");

        // The missing first URL fails and the downloader moves on to the working one.
        await Downloader.DownloadAsync(good with { Urls = [server.FileUrl("Demo/missing.zip"), .. good.Urls] }, destination, null, CancellationToken.None);
        Assert.True(File.Exists(destination));

        File.Delete(destination);
        var e = await Assert.ThrowsAsync<InstallerException>(() =>
            Downloader.DownloadAsync(good with { Sha256 = new string('0', 64) }, destination, null, CancellationToken.None));
        Assert.Equal((InstallerError.DownloadFailed, "app"), (e.Error, e.Subject));
        Assert.False(File.Exists(destination));
        Assert.False(File.Exists(destination + ".part"));
    }

    [Fact]
    public async Task AFreshInstallAndThenAnUpdateComeFromTheServer()
    {
        Publish("1.0.0", false, App1, Data);
        var resolver = await ResolverAsync();
        var source = new OnlinePackageSource(Downloader);
        async Task<InstallResult> Install(string? current)
        {
            var release = (await resolver.ResolveAsync("Demo", "release", "install-1", current, CancellationToken.None))!;
            var layout = InstallLayout.For(release.Manifest, box);
            // Passing the server base URI records it in install info, checked below.
            var request = new InstallRequest(release.Manifest, layout, InstallStateStore.Read(layout.StateFile)!, "install-1",
                source, null, server.BaseUri.ToString());
            return await new InstallTransaction(box.Host).RunAsync(request, new Progress<InstallStep>(), CancellationToken.None);
        }

        Assert.Equal(2, (await Install(null)).PackagesFetched);
        Publish("2.0.0", false, App2, Data);
        var update = await Install("1.0.0");

        // An empty 2.0.0 manifest gives the same layout as the installed release.
        var layout = box.Layout(Release.Manifest("2.0.0", []));
        Assert.Equal(("2.0.0", 1), (update.Version, update.PackagesFetched));
        Assert.Equal("v2", File.ReadAllText(Path.Combine(layout.InstallDir, "app.exe")));
        Assert.Equal("data", File.ReadAllText(Path.Combine(layout.InstallDir, "data", "readme.txt")));
        Assert.Equal(server.BaseUri.ToString(), InstallStateStore.ReadInfo(layout.InstallInfoFile)!.Server);
        // data is unchanged between releases, so 2.0.0's data.zip is never requested.
        Assert.DoesNotContain(server.Requests, r => r.Contains("2.0.0/data.zip"));
    }

    [Fact]
    public async Task TheUpdateCheckerOffersRateLimitsPostponesAndRollsBack()
    {
        Publish("0.9.0", false, App1);
        var installed = Publish("1.0.0", false, App1);
        await box.InstallAsync(installed, new OnlinePackageSource(Downloader));
        var layout = box.Layout(installed);
        // The settable clock drives the checker's interval logic.
        var clock = new Clock(DateTimeOffset.UtcNow);
        var checker = new UpdateChecker(await ResolverAsync(), clock, box);
        // This checker points at an address where nothing listens, to model a transient failure.
        var offline = new UpdateChecker(await ResolverAsync(new Uri($"http://127.0.0.1:{FreePort()}/")), clock, box);

        Assert.Null(await offline.CheckAsync(layout, force: false, CancellationToken.None));
        Assert.Null(UpdateChecker.ReadState(layout).LastCheckUtc);      // a transient failure burns no window
        Assert.Null(await checker.CheckAsync(layout, force: false, CancellationToken.None));   // current
        Publish("1.1.0", false, App2);
        Assert.Null(await checker.CheckAsync(layout, force: false, CancellationToken.None));   // within 24 h
        // force ignores the window, and the plan fetches only the changed app package.
        var offer = (await checker.CheckAsync(layout, force: true, CancellationToken.None))!;
        Assert.Equal(("1.1.0", "1.0.0", false, 1), (offer.Version, offer.CurrentVersion, offer.Rollback, offer.Plan.ToFetch.Count()));

        Publish("2.0.0", true, App2);
        // Advancing by exactly Interval reopens the window for an unforced check.
        clock.Now += UpdateChecker.Interval;
        var mandatory = (await checker.CheckAsync(layout, force: false, CancellationToken.None))!;
        Assert.Equal(("2.0.0", true, true), (mandatory.Version, mandatory.Mandatory, mandatory.CanPostpone));
        // A mandatory update can be postponed while none is recorded; after RecordPostponed the
        // next offer cannot be.
        UpdateChecker.RecordPostponed(layout, mandatory);
        Assert.False((await checker.CheckAsync(layout, force: false, CancellationToken.None))!.CanPostpone);

        // Overwriting latest.json with a rollback entry makes the checker offer the older 0.9.0,
        // flagged Rollback.
        File.WriteAllText(Path.Combine(box.Root, "releases/Demo/release/latest.json"), """{"version":"0.9.0","rollback":true}""");
        var rollback = (await checker.CheckAsync(layout, force: true, CancellationToken.None))!;
        Assert.Equal(("0.9.0", true), (rollback.Version, rollback.Rollback));
    }

    public void Dispose()
    {
        server.Dispose();
        http.Dispose();
        box.Dispose();
    }

    /// <summary>Lets a test act on each answer as it arrives.</summary>
    private sealed class Tap() : DelegatingHandler(new SocketsHttpHandler())
    {
        /// <summary>
        /// Runs after the inner handler answers and may replace response.Content before the caller
        /// reads it.
        /// </summary>
        public Action<HttpRequestMessage, HttpResponseMessage>? After { get; set; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var response = await base.SendAsync(request, ct);
            After?.Invoke(request, response);
            return response;
        }
    }

    /// <summary>A body whose connection drops after the bytes it holds.</summary>
    private sealed class CutStream(byte[] bytes) : MemoryStream(bytes)
    {
        /// <summary>
        /// Hands out data until it runs out, then throws instead of returning 0, as a dropped
        /// connection would.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) =>
            base.Read(buffer, offset, count) is > 0 and var n ? n : throw new IOException("connection reset");

        /// <summary>
        /// Uses MemoryStream's span-based Read and completes synchronously, applying the same
        /// end-of-data throw.
        /// </summary>
        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default) =>
            ValueTask.FromResult(Read(buffer.Span) is > 0 and var n ? n : throw new IOException("connection reset"));
    }

    private sealed class SyncProgress(Action<DownloadProgress> report) : IProgress<DownloadProgress>
    {
        /// <summary>
        /// Invokes the callback directly on the reporting thread.
        /// </summary>
        public void Report(DownloadProgress value) => report(value);
    }
}
