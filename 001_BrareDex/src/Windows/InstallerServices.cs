/*
 * Builds the engine for one start: the folders, the file log, the settings, an optional server
 * taken from an existing install's install.json, the host with its Windows adapters, the release
 * resolver and the online package source. The order matters. The log exists before ServerOf, which
 * may write a warning, and the server override is applied before the resolver's downloads client
 * reads BaseUri. The resolver and the package downloader share one HttpClient, which Dispose
 * releases together with the single-instance guard.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using BrareDex.Core.Install;
using BrareDex.Core.Net;
using BrareDex.Core.Platform;
using BrareDex.Core.State;
using BrareDex.Core.Trust;
using BrareDex.Core.Update;
using BrareDex.Services;

namespace BrareDex.Windows;

/// <summary>The program's engine, joined to the Windows adapters: built once per start.</summary>
public sealed class InstallerServices : IDisposable
{
    /// <summary>
    /// Shared by the downloads client and the package downloader, and disposed only in Dispose.
    /// </summary>
    private readonly HttpClient http = new();

    /// <param name="logName">The log file's name.</param>
    /// <param name="prompts">The person's answers.</param>
    /// <param name="installDir">An existing installation this start works on; its install.json may name its server.</param>
    public InstallerServices(string logName, WpfPrompts prompts, string? installDir)
    {
        Folders = new WindowsKnownFolders();
        FileLog = new FileLog(Folders, logName);
        if (installDir is not null && ServerOf(installDir) is { } server)
        {
            Settings.BaseUri = server;
        }
        var registry = new WindowsRegistryReader();
        Host = new InstallerHost(Folders, registry, new WindowsProcessRunner(Log), new WindowsShortcutWriter(),
            new WindowsUninstallRegistry(), new WindowsRunningProcesses(), prompts, Log, TimeProvider.System,
            new WindowsStepProbe(Log));
        Resolver = new ReleaseResolver(new DownloadsClient(http, Settings.BaseUri),
            new UpdateVerifier(PinnedKeys.CreateTrusted(), TimeProvider.System), Log);
        OnlineSource = new OnlinePackageSource(new PackageDownloader(http, new DownloadOptions(), Log));
        // Logged last, so the line shows the server actually in use.
        Log.Info($"BrareDex {Core.InstallerInfo.Version}: {Settings.Product}, server {Settings.BaseUri}, log {FileLog.FilePath}.");
    }

    public Texts Texts { get; } = new();
    public InstallerSettings Settings { get; } = new();
    public FileLog FileLog { get; }
    public ILog Log => FileLog;
    public IKnownFolders Folders { get; }
    public InstallerHost Host { get; }
    public ReleaseResolver Resolver { get; }
    public OnlinePackageSource OnlineSource { get; }
    /// <summary>The one-window-per-product guard, once this start holds it.</summary>
    public SingleInstance? Guard { get; set; }

    /// <summary>
    /// Returns null when install.json is missing a server, can't be read, or names something that
    /// is not an absolute URI (for example "downloads/"), so the build's server is kept.
    /// </summary>
    private Uri? ServerOf(string installDir)
    {
        try
        {
            var server = InstallStateStore.ReadInfo(Path.Combine(installDir, "install.json"))?.Server;
            return Uri.TryCreate(server, UriKind.Absolute, out var uri) ? uri : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            Log.Warn($"install.json in {installDir} unreadable ({ex.Message}) — using {Settings.BaseUri}.");
            return null;
        }
    }

    public void Dispose()
    {
        // The guard is null when this start never took one.
        Guard?.Release();
        http.Dispose();
    }
}
