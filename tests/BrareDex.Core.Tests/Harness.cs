/*
 * Provides the shared fixtures: Sandbox implements every Platform port in memory or on disk under
 * a per-instance temp root and passes itself to an InstallerHost. Release builds zips, manifests
 * and signed offline bundles, and Clock is a settable TimeProvider. Before acting, tests configure
 * Sandbox's public collections (Registry, Entries, Processes, Apps, ComServers, Features) and its
 * Answer delegate. Afterwards they assert on Runs, Lines and the files written. Sandbox must be
 * disposed to delete its root.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BrareDex.Core.Contracts;
using BrareDex.Core.Install;
using BrareDex.Core.Platform;
using BrareDex.Core.State;
using BrareDex.Core.Trust;
using BrareDex.Stubs;

namespace BrareDex.Core.Tests;

/// <summary>A temporary machine: known folders under one temp root, in-memory Platform ports.</summary>
public sealed class Sandbox : IDisposable, IKnownFolders, IRegistryReader, IUninstallRegistry, IShortcutWriter,
    IRunningProcesses, IProcessRunner, IUserPrompts, ILog, IStepProbe
{
    /// <summary>
    /// Root's initializer runs before this body, so the directory exists before InstallerHost
    /// receives this object for each of its port parameters.
    /// </summary>
    public Sandbox()
    {
        Directory.CreateDirectory(Root);
        Host = new InstallerHost(this, this, this, this, this, this, this, this, TimeProvider.System, this);
    }

    public string Root { get; } = Path.Combine(Path.GetTempPath(), "braredex-" + Guid.NewGuid().ToString("N"));
    public InstallerHost Host { get; }
    public JwsSigner Signer { get; } = new();
    /// <summary>
    /// The verifier trusts only the public key of this sandbox's Signer, so anything signed by
    /// Signer verifies. The optional clock lets a test move time.
    /// </summary>
    public UpdateVerifier Verifier(TimeProvider? clock = null) => new([Jws.FromJwk(Signer.PublicJwk)], clock ?? TimeProvider.System);

    /// <summary>
    /// Creates the folder if needed on every call and returns its full path, so the known-folder
    /// properties below always name an existing directory.
    /// </summary>
    public string Dir(string name) => Directory.CreateDirectory(Path.Combine(Root, name)).FullName;

    public string LocalAppData => Dir("local");
    public string RoamingAppData => Dir("roaming");
    public string StartMenuPrograms => Dir("start");
    public string Desktop => Dir("desktop");

    /// <summary>
    /// Keyed by hive and key path. KeyExists looks only at the key, and GetValue returns null when
    /// either the key or the value name is absent.
    /// </summary>
    public Dictionary<(RegistryHive, string), Dictionary<string, object>> Registry { get; } = [];
    public bool KeyExists(RegistryHive hive, string keyPath) => Registry.ContainsKey((hive, keyPath));
    public object? GetValue(RegistryHive hive, string keyPath, string valueName) =>
        Registry.TryGetValue((hive, keyPath), out var values) && values.TryGetValue(valueName, out var v) ? v : null;

    /// <summary>
    /// Case-insensitive keys, so differing casing of an uninstall key reaches the same entry. Write
    /// replaces any entry already stored under that key.
    /// </summary>
    public Dictionary<string, UninstallEntry> Entries { get; } = new(StringComparer.OrdinalIgnoreCase);
    public void Write(UninstallEntry entry) => Entries[entry.Key] = entry;
    public UninstallEntry? Read(string key) => Entries.GetValueOrDefault(key);
    public void Remove(string key) => Entries.Remove(key);

    /// <summary>A shortcut is a file holding its target.</summary>
    public void Create(string shortcutPath, string targetPath, string? arguments, string? workingDirectory, string? iconPath) =>
        File.WriteAllText(shortcutPath, targetPath);

    public List<RunningProcess> Processes { get; } = [];
    /// <summary>
    /// Appending the separator matches only processes strictly inside the folder: for folder
    /// "C:\x\app", the path "C:\x\app2\a.exe" does not start with "C:\x\app\" and is not found.
    /// </summary>
    public IReadOnlyList<RunningProcess> FindUnder(string folder) =>
        Processes.Where(p => p.Path.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)).ToArray();

    public List<ProcessRequest> Runs { get; } = [];
    /// <summary>
    /// By default every run exits normally. Tests replace this to return a failing exit code or a
    /// task that never completes.
    /// </summary>
    public Func<ProcessRequest, Task<ProcessResult>> Answer { get; set; } = _ => Task.FromResult(new ProcessResult(ProcessResultKind.Exited));
    public Task<ProcessResult> RunAsync(ProcessRequest request, CancellationToken ct)
    {
        // The request is recorded before the answer is produced, so Runs holds it even when the
        // answer never completes.
        Runs.Add(request);
        return Answer(request);
    }

    /// <summary>
    /// Always declines, so an elevation cancelled during a step is not retried.
    /// </summary>
    public Task<bool> RetryAfterElevationCancelledAsync(string what, CancellationToken ct) => Task.FromResult(false);

    public List<string> Lines { get; } = [];
    public void Info(string message) => Lines.Add(message);
    public void Warn(string message) => Lines.Add("WARN " + message);
    /// <summary>
    /// Only the prefixed message is recorded; the exception is dropped.
    /// </summary>
    public void Error(string message, Exception? ex = null) => Lines.Add("ERROR " + message);

    public List<InstalledApp> Apps { get; } = [];
    public HashSet<string> ComServers { get; } = [];
    public Dictionary<string, bool?> Features { get; } = [];
    public IReadOnlyList<InstalledApp> InstalledApps() => Apps;
    /// <summary>
    /// Bitness is ignored: a path listed in ComServers counts as registered for any bitness.
    /// </summary>
    public bool IsComRegistered(string filePath, int bits) => ComServers.Contains(filePath);
    /// <summary>
    /// A feature absent from the dictionary yields null, which tests can tell apart from an
    /// explicit false.
    /// </summary>
    public bool? IsWindowsFeatureEnabled(string feature) => Features.GetValueOrDefault(feature);
    public bool Is64BitOperatingSystem => true;
    public string WindowsDirectory => Dir("windows");

    public InstallLayout Layout(ManifestV3 m) => InstallLayout.For(m, this);

    /// <summary>Installs or updates <paramref name="m"/> over whatever state its folder holds.</summary>
    public Task<InstallResult> InstallAsync(ManifestV3 m, IPackageSource source, IProgress<InstallStep>? progress = null)
    {
        var layout = Layout(m);
        // The state is read from the layout's state file, so a second call updates over whatever
        // the first installed. The install id is fixed at "install-1", which tests later read
        // back.
        var request = new InstallRequest(m, layout, InstallStateStore.Read(layout.StateFile)!, "install-1", source, null);
        return new InstallTransaction(Host).RunAsync(request, progress ?? new Progress<InstallStep>(), CancellationToken.None);
    }

    public void Dispose()
    {
        Signer.Dispose();
        // Only IOException is swallowed, so a file still held open leaves the temp root behind
        // instead of failing the test.
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { /* a hung run may hold a file */ }
    }
}

/// <summary>Releases as the publisher builds them: zips, manifests, signed bundles.</summary>
public static class Release
{
    public static byte[] Zip(params (string Name, string Text)[] files)
    {
        using var memory = new MemoryStream();
        // The archive is disposed in its own block before ToArray, so its directory is written
        // into the stream before the bytes are copied out.
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create))
        {
            foreach (var (name, text) in files)
            {
                // Each entry stream is closed before the next entry is created, since create mode
                // allows only one open entry at a time.
                using var entry = zip.CreateEntry(name).Open();
                entry.Write(Encoding.UTF8.GetBytes(text));
            }
        }
        return memory.ToArray();
    }

    public static string Sha(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    public static ManifestTreePackage Package(string id, byte[] zip, string target = ".", IReadOnlyList<string>? neverOverwrite = null,
        params string[] urls) =>
        new(id, target, zip.Length, Sha(zip), "zip", neverOverwrite, urls.Length > 0 ? urls : [$"https://downloads.invalid/{id}.zip"]);

    public static ManifestV3 Manifest(string version, ManifestTreePackage[] packages, ManifestStep[]? steps = null,
        ManifestShortcut[]? shortcuts = null, string edition = "release", string root = "Demo", string? minInstaller = null) =>
        new(3, "Demo", "DemoCode", "Demo App", "Ixlabs", edition, version, minInstaller, false,
            new ManifestInstall(root, "Demo App " + edition, "demo." + edition), packages, [], steps ?? [], shortcuts ?? []);

    public static ManifestStep Run(string file, string? runOn = "both", bool skipIfPresent = false, bool force = false,
        DetectSpecV3? detect = null) =>
        new("run", file, null, null, null, null, false, skipIfPresent, force, runOn, detect, null);

    public static byte[] Json(ManifestV3 m) => JsonSerializer.SerializeToUtf8Bytes(m, ContractJson.Options);

    /// <summary>An offline bundle: manifest.json, its detached signature and packages/&lt;sha&gt;.zip.</summary>
    public static string Bundle(string dir, ManifestV3 m, JwsSigner signer, params byte[][] zips)
    {
        Directory.CreateDirectory(Path.Combine(dir, "packages"));
        var json = Json(m);
        File.WriteAllBytes(Path.Combine(dir, "manifest.json"), json);
        // The detached signature is made over the same bytes just written to manifest.json.
        File.WriteAllText(Path.Combine(dir, "manifest.json.sig"), signer.SignDetached(json, "ixveren-manifest+json"));
        foreach (var zip in zips)
            File.WriteAllBytes(Path.Combine(dir, "packages", Sha(zip) + ".zip"), zip);
        return dir;
    }
}

/// <summary>A clock that reads what the test set.</summary>
public sealed class Clock(DateTimeOffset now) : TimeProvider
{
    /// <summary>
    /// Time stands still until a test assigns or advances Now.
    /// </summary>
    public DateTimeOffset Now { get; set; } = now;
    public override DateTimeOffset GetUtcNow() => Now;
}
