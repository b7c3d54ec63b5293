using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BrareDex.Core;
using BrareDex.Core.Contracts;
using BrareDex.Core.Install;
using BrareDex.Core.Net;
using BrareDex.Core.State;
using BrareDex.Core.Update;
using BrareDex.Windows;

namespace BrareDex.Services;

/// <summary>
/// Everything the window needs to know the outcome of an action, so that it can pick a
/// status label without the flow depending on the window's texts.
/// </summary>
public sealed record FlowResult(
    FlowOutcome Outcome,
    string Version,
    InstallResult? Install = null,
    string? Detail = null);

/// <summary>How an action ended.</summary>
public enum FlowOutcome
{
    Installed,
    UpToDate,
    Relaunched,
    Uninstalled,
}

/// <summary>What to install, where, and with which fallbacks.</summary>
/// <param name="RelaunchArgs">The command line to use when the manifest needs a newer installer.</param>
/// <param name="CleanFirst">Uninstall before installing.</param>
/// <param name="MinInstallerVersion">The release-wide floor (from the portal site manifest); falls
/// back to the manifest's own.</param>
public sealed record InstallJob(
    ManifestV3 Manifest,
    string? MinInstallerVersion,
    InstallLayout Layout,
    InstallState? Installed,
    string InstallId,
    IPackageSource Source,
    InstallerArgs RelaunchArgs,
    bool CleanFirst = false,
    bool RemoveSettingsAndData = false);

/// <summary>
/// Runs an action against the live installer host: removing a bad install, installing,
/// updating the installer first if this release needs it, and uninstalling again.
/// </summary>
/// <remarks>
/// Progress goes through the progress sink on a worker thread;
/// everything the user sees is updated by whoever consumes it on the UI thread.
/// </remarks>
public sealed class InstallFlow
{
    private readonly InstallerServices _services;

    public InstallFlow(InstallerServices services) => this._services = services;

    /// <summary>Install, or first update the installer, if needed.</summary>
    public async Task<FlowResult> RunAsync(
        InstallJob job,
        IProgress<InstallStep> progress,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(job);
        // Cleaning runs before the floor check, so a clean reinstall has already removed files
        // even when the flow then only relaunches.
        if (job.CleanFirst)
        {
            new Uninstaller(this._services.Host).PrepareCleanReinstall(
                job.Manifest, job.Layout, job.RemoveSettingsAndData,
                this._services.Settings.SharedDataFolders, progress);
            // The uninstall above has already removed the old install, so the request must not
            // describe it as present, and CleanFirst is cleared so the job cannot clean twice.
            job = job with { Installed = null, CleanFirst = false };
        }

        // A floor from the portal site manifest wins over the manifest's own, even when the
        // manifest's floor is higher.
        var floor = job.MinInstallerVersion ?? job.Manifest.MinInstallerVersion;
        if (InstallerInfo.IsTooOldFor(floor))
        {
            this._services.Log.Info(
                $"Release {job.Manifest.Version} needs installer {floor}; this is {InstallerInfo.Version} — self-update first.");
            // Max(1, Total) avoids a division by zero when the size is unknown; 512 of 2048 bytes
            // reports 25 for both percentages, while a Total of 0 with 0 received reports 0.
            var net = new Progress<DownloadProgress>(d => progress.Report(new InstallStep(
                InstallPhase.Downloading, d.PackageId,
                d.Received * 100d / Math.Max(1, d.Total), d.Received * 100d / Math.Max(1, d.Total))));
            var cached = await new SelfUpdater(this._services.Folders, this._services.Log)
                .PrepareAsync(job.Manifest, job.Source, net, ct).ConfigureAwait(false);

            // The swap needs this process gone; its mutex is released on the UI thread.
            System.Windows.Application.Current?.Dispatcher.Invoke(() => this._services.Guard?.Release());
            // Relaunched is cleared on the args handed to the updated installer, so it runs as a
            // fresh start and does not inherit this process's relaunch state.
            var relaunch = job.RelaunchArgs with { Relaunched = false };
            // The handle is disposed at once because nothing waits on the new process; it is
            // started as a separate program from its cached folder, not through the shell.
            Process.Start(new ProcessStartInfo(cached, relaunch.ToCommandLine())
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(cached),
            })?.Dispose();
            // Nothing is installed on this path; the relaunched installer is expected to perform
            // the install.
            return new FlowResult(FlowOutcome.Relaunched, job.Manifest.Version);
        }

        var request = new InstallRequest(
            job.Manifest, job.Layout, job.Installed, job.InstallId,
            job.Source, Environment.ProcessPath, this._services.Settings.BaseUri.ToString());
        var result = await new InstallTransaction(this._services.Host)
            .RunAsync(request, progress, ct).ConfigureAwait(false);
        return new FlowResult(FlowOutcome.Installed, result.Version, result);
    }

    /// <summary>Run every ownable uninstaller, then delete what is left of ours.</summary>
    public async Task<FlowResult> UninstallAsync(
        InstallLayout layout,
        bool removeSettingsAndData,
        string name,
        IProgress<InstallStep> progress,
        CancellationToken ct)
    {
        var result = await new Uninstaller(this._services.Host).RunAsync(
            layout, new UninstallOptions(removeSettingsAndData, this._services.Settings.SharedDataFolders),
            ct, progress).ConfigureAwait(false);
        var t = this._services.Texts;
        var detail = t.Format("Progress_Uninstalled", name) + " " +
                     t[removeSettingsAndData ? "Progress_UninstalledAll" : "Progress_UninstalledKept"] +
                     (result.HandedOver.Count > 0
                         ? " " + t.Format("Uninstall_HandedOver", string.Join(", ", result.HandedOver.Select(h => h.Split(" → ")[0])))
                         : string.Empty);
        return new FlowResult(FlowOutcome.Uninstalled, result.Version, Detail: detail);
    }
}
