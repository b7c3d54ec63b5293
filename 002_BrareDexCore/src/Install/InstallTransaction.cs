/*
 * Installs or updates one product release as a single transaction. It first restores any apply
 * left half-done by a crash, then plans which packages and manifest steps are needed. It fetches
 * and extracts them into a per-release staging folder, which stays locked for the whole run. It
 * then hands them to an ApplyRun to replace and remove files, runs the steps, writes and commits
 * the new state, and deletes the staging folder. Any exception between starting the apply and
 * returning rolls the ApplyRun back and is rethrown as an InstallerException. Progress is reported
 * as one 0–100 scale split across the phases.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BrareDex.Core.Contracts;
using BrareDex.Core.IO;
using BrareDex.Core.Net;
using BrareDex.Core.Platform;
using BrareDex.Core.Planning;
using BrareDex.Core.State;
using BrareDex.Core.Trust;

namespace BrareDex.Core.Install;

/// <summary>
/// The whole <b>fresh-install / update</b> flow. One method per product release; nothing per product or app.
/// </summary>
/// <remarks>
/// <para><b>Flow</b> — freeze the plan → fetch + verify what changed into the staging folder → extract →
/// apply (replace / remove files) → run the manifest steps → write the new state → commit, and report
/// whether any step asked for a reboot. <b>A failure while applying restores the previous state.</b></para>
/// </remarks>
public sealed class InstallTransaction
{
    /// <summary>
    /// The host supplies the log, the clock, the process and step probes and the registry; the
    /// StepRunner built here is what RunStepAsync uses to launch step commands.
    /// </summary>
    public InstallTransaction(InstallerHost host)
    {
        this.host = host;
        log = this.host.Log;
        runner = new StepRunner(this.host);
    }

    /// <summary>Apply the update described by <paramref name="request"/>.</summary>
    public async Task<InstallResult> RunAsync(InstallRequest request, IProgress<InstallStep> progress,
                                              CancellationToken ct)
    {
        if (request == null)
        throw new ArgumentNullException("request");
        ManifestV3 m = request.Manifest;
        InstallLayout layout = request.Layout;
        // A crash in the middle of a previous apply leaves the folder half-written;
        // bring it back before touching anything else.
        RecoverInterrupted(layout, host);
        InstallState installed = request.Installed;
        // A null installed state is what makes this a fresh install; only an existing install is
        // checked for running processes.
        bool fresh = installed == null;
        if (!fresh)
            EnsureNotRunning(host, layout.InstallDir);

        // --- Freeze the plan --------------------------------------------------------------
        string staging = InstallLayout.StagingDir(host.Folders, m.Product, m.Edition, m.Version);
        // The folder must exist before LockStaging, because the lock file is created inside it.
        Directory.CreateDirectory(staging);
        // The lock is held until this block ends, including during rollback, so a second run for
        // the same release fails fast with AnotherInstallRunning.
        using (FileStream stagingLock = LockStaging(staging))
        {
            InstallPlan plan = DeltaPlanner.Plan(m, installed, null);
            log.Info(string.Format("Plan for {0} {1} {2} in {3}: fresh {4}, v1 adoption {5}, fetch [{6}], unchanged [{7}], removed [{8}].",
                    m.Product, m.Edition, m.Version, layout.InstallDir, plan.IsFreshInstall, plan.AdoptsV1,
                    string.Join(", ", plan.ToFetch.Select(delegate(PlannedPackage p) { return p.Package.Id + " (" + p.Change + ")"; })),
                    string.Join(", ", plan.Packages.Where(delegate(PlannedPackage p) { return p.Change == PackageChange.Unchanged; })
                    .Select(delegate(PlannedPackage p) { return p.Package.Id; })),
                    string.Join(", ", plan.Removed.Select(delegate(InstalledPackage p) { return p.Id; }))));
            // A pre-v3 record has no completion trail, so its steps are re-planned as fresh installs.
            bool freshSteps = installed == null || installed.Schema < 3;
            StepsV3 engine = new StepsV3(host.StepProbe, host.Registry, log);
            StepPaths paths = new StepPaths(layout.InstallDir, Path.Combine(staging, "setup"));
            // Only steps the engine decides to Run are kept; skipped steps need neither setup
            // packages nor a progress slot.
            ManifestStep[] running = engine.Plan(m.StepsOrEmpty, freshSteps, paths)
                .Where(delegate((ManifestStep Step, StepDecision Decision) s) { return s.Decision == StepDecision.Run; })
                .Select(delegate((ManifestStep Step, StepDecision Decision) s) { return s.Step; })
                .ToArray();
            // Setup packages are fetched only if a running step needs them, so an update whose
            // steps all skip downloads none.
            IReadOnlySet<string> neededSetup = StepsV3.SetupPackagesFor(running);
            ManifestSetupPackage[] neededPackages = (m.SetupPackagesOrEmpty
                .Where(delegate(ManifestSetupPackage p) { return neededSetup.Contains(p.Id); })).ToArray();
            // The space check covers package downloads plus the needed setup packages together.
            EnsureFreeSpace(staging, plan.DownloadBytes + neededPackages.Sum(delegate(ManifestSetupPackage p) { return p.Size; }));

            // Packages first, then the setup packages.
            List<Tuple<PackageBlob, PackageRole>> fetchList = new List<Tuple<PackageBlob, PackageRole>>();
            fetchList.AddRange(plan.ToFetch.Select(delegate(PlannedPackage p) { return Tuple.Create(PackageBlob.Of(p.Package), PackageRole.Package); }));
            fetchList.AddRange(neededPackages.Select(delegate(ManifestSetupPackage p) { return Tuple.Create(PackageBlob.Of(p), PackageRole.Setup); }));
            Tuple<PackageBlob, PackageRole>[] fetches = fetchList.ToArray();
            // Clamped to 1 so the download progress formula never divides by zero when nothing
            // needs fetching.
            long totalBytes = Math.Max(1L, fetches.Sum(delegate(Tuple<PackageBlob, PackageRole> f) { return f.Item1.Size; }));
            long doneBytes = 0;

            // --- Fetch + verify each package into staging/downloads -------------------------
            foreach (Tuple<PackageBlob, PackageRole> fetch in fetches)
            {
                PackageBlob blob = fetch.Item1;
                PackageRole role = fetch.Item2;
                ct.ThrowIfCancellationRequested();
                // Captured per iteration so the progress callback uses this package's starting
                // offset. For example, with 1000 total bytes, 400 already done and 100 received,
                // overall progress is 500 × 60 / 1000 = 30.
                long before = doneBytes;
                Progress<DownloadProgress> reportDownload = new Progress<DownloadProgress>(
                    delegate(DownloadProgress d)
                    {
                        if (progress != null)
                            progress.Report(new InstallStep(InstallPhase.Downloading, blob.Id,
                                    d.Received * 100d / Math.Max(1L, d.Total),
                                    (before + d.Received) * 60d / totalBytes));
                    });
                await request.Source.FetchAsync(blob, role, DownloadPath(staging, blob), reportDownload, ct)
                    .ConfigureAwait(false);
                // Counts the declared size rather than the bytes received, so the next package
                // starts from a fixed offset.
                doneBytes += blob.Size;
            }

            // --- Extract --------------------------------------------------------------------
            Dictionary<string, IReadOnlyList<string>> extracted =
                new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
            // All setup packages extract into one shared folder, so it is cleared once before the
            // loop; package folders are cleared one by one below.
            if (Directory.Exists(paths.SetupDir))
                Directory.Delete(paths.SetupDir, true);
            int index = 0;
            foreach (Tuple<PackageBlob, PackageRole> fetch in fetches)
            {
                PackageBlob blob = fetch.Item1;
                PackageRole role = fetch.Item2;
                ct.ThrowIfCancellationRequested();
                string into = role == PackageRole.Package ? ExtractDir(staging, blob.Id) : paths.SetupDir;
                if (role == PackageRole.Package && Directory.Exists(into))
                    Directory.Delete(into, true);
                // Copied because index keeps changing while the callback may still run. Extraction
                // spans 60–80: with 4 fetches, the second at 50% gives 60 + 1.5 × 20 / 4 = 67.5.
                int i = index++;
                Progress<double> reportExtract = new Progress<double>(
                    delegate(double p)
                    {
                        if (progress != null)
                            progress.Report(new InstallStep(InstallPhase.Extracting, blob.Id, p,
                                    60d + (i + p / 100d) * 20d / Math.Max(1, fetches.Length)));
                    });
                IReadOnlyList<string> files = await ArchiveExtractor.ExtractAsync(
                    DownloadPath(staging, blob), blob.Format, into, reportExtract, ct).ConfigureAwait(false);
                // Only real packages are recorded; Begin and BuildState use these file lists,
                // while setup files stay in the setup folder for the steps.
                if (role == PackageRole.Package)
                    extracted[blob.Id] = files;
                log.Info((role == PackageRole.Setup ? "setup " : string.Empty) + blob.Id + ": extracted " + files.Count + " files to staging.");
            }
            ct.ThrowIfCancellationRequested();
            if (progress != null)
                progress.Report(new InstallStep(InstallPhase.Applying, m.Version, 0, 80));

            // --- Apply ----------------------------------------------------------------------
            ApplyRun apply = new ApplyRun(host, layout, staging, installed, fresh);
            try
            {
                // The uninstall copy comes first.
                string exe = request.UninstallExeSource;
                // Passes null when the given uninstaller already is the layout's uninstaller path,
                // compared case-insensitively after full-path resolution.
                string uninstall = exe != null && !string.Equals(Path.GetFullPath(exe), layout.UninstallExe,
                StringComparison.OrdinalIgnoreCase) ? exe : null;
                apply.Begin(plan, extracted, m, uninstall);
                if (progress != null)
                    progress.Report(new InstallStep(InstallPhase.Applying, m.Version, 100, 85));

                // --- Run the manifest steps -----------------------------------------------------
                bool reboot = false;
                for (int i = 0; i < running.Length; i++)
                {
                    ManifestStep step = running[i];
                    if (progress != null)
                        progress.Report(new InstallStep(InstallPhase.Step, StepsV3.Describe(step),
                                0, 85 + i * 10d / running.Length, step.Description));
                    // Steps run one at a time, in plan order. A reboot request from any step makes
                    // the whole result ask for a reboot, and later steps still run.
                    bool stepReboot = await RunStepAsync(engine, step, paths).ConfigureAwait(false);
                    reboot = reboot || stepReboot;
                }

                // --- state ----------------------------------------------------------------------
                if (progress != null)
                    progress.Report(new InstallStep(InstallPhase.Finishing, m.Version, 0, 95));
                // The state is built only after every step has succeeded, so a failed step leaves
                // the new state unwritten and triggers rollback.
                InstallState newState = BuildState(request, plan, extracted, installed);
                apply.Finish(m, newState, request);
                apply.Commit();
                // Staging is removed only after Commit; disposing the lock inside DeleteQuietly
                // also deletes the lock file.
                DeleteQuietly(staging, stagingLock);

                if (progress != null)
                    progress.Report(new InstallStep(InstallPhase.Done, m.Version, 100, 100));
                log.Info(string.Format("Installed {0} {1} {2}: {3} package(s), {4} bytes fetched, {5} step(s), reboot {6}.",
                        m.Product, m.Edition, m.Version, fetches.Length, doneBytes, running.Length, reboot));
                // Warnings collected by the apply are passed back to the caller rather than
                // failing the install.
                return new InstallResult(m.Version, fetches.Length, doneBytes, reboot, apply.Warnings);
            }
            catch (Exception ex)
            {
                // Every failure from Begin to Commit, including a failed step, lands here and
                // restores the previous state before rethrowing.
                log.Error("Apply failed — restoring the previous state: " + ex.Message, ex);
                if (progress != null)
                    progress.Report(new InstallStep(InstallPhase.RollingBack, m.Version, 0, 0));
                apply.Rollback();
                // An InstallerException keeps its own error code; any other exception is wrapped
                // with a code chosen by ClassifyIo.
                throw ex is InstallerException ? ex : new InstallerException(ClassifyIo(ex), "Applying the update failed: " + ex.Message, ex);
            }
        }
    }

    /// <summary>
    /// Restore an interrupted apply, if there is one. Returns <c>true</c> when it had work to do.
    /// </summary>
    public static bool RecoverInterrupted(InstallLayout layout, InstallerHost host)
    {
        if (layout == null)
        throw new ArgumentNullException("layout");
        if (host == null)
        throw new ArgumentNullException("host");
        // The journal file is the only sign of an interrupted apply; without it there is nothing
        // to restore.
        if (!File.Exists(layout.JournalFile))
            return false;
        ApplyJournal journal = ApplyJournal.Read(layout.JournalFile);
        host.Log.Warn("An interrupted install of " + journal.Version + " was found — restoring " + (journal.PreviousVersion == null ? "the empty folder" : journal.PreviousVersion) + ".");
        // Restore works from the journal alone, so it can run before any plan or staging exists.
        ApplyRun.Restore(layout, journal, host);
        return true;
    }

    /// <summary>Run one manifest step and report whether it asked for a reboot.</summary>
    internal async Task<bool> RunStepAsync(StepsV3 engine, ManifestStep step, StepPaths paths)
    {
        string label = StepsV3.Describe(step);
        // Run and RegisterCom steps need their file on disk, so a missing one fails with a clear
        // message before any process is launched.
        if ((step.Type == StepTypes.Run || step.Type == StepTypes.RegisterCom) && !File.Exists(paths.FileOf(step)))
            throw new InstallerException(InstallerError.ActionFailed, "Step " + label + ": " + paths.FileOf(step) + " not found.", null) {
                    Subject = label };
        (string File, string Args, int[] Success) spec = engine.Command(step, paths);
        // The engine turns the step into a file, arguments and accepted exit codes; the runner's
        // result is the step's reboot flag.
        return await runner.RunElevatableAsync(label, spec.File, spec.Args, step.Elevate, true, spec.Success,
            InstallerError.ActionFailed).ConfigureAwait(false);
    }

    /// <summary>
    /// Throws ProductRunning when any process runs from the install folder; Subject names the first
    /// one found, and the message lists every name and id.
    /// </summary>
    internal static void EnsureNotRunning(InstallerHost host, string installDir)
    {
        // The install folder is never modified while anything runs from it.
        IReadOnlyList<RunningProcess> running = host.Running.FindUnder(installDir);
        if (running.Count > 0)
            throw new InstallerException(InstallerError.ProductRunning,
                "Still running from " + installDir + ": " + string.Join(", ", running.Select(delegate(RunningProcess r) { return r.Name + " (" + r.Id + ")"; })) + ".", null) {
                    Subject = running[0].Name };
    }

    // --- staging ------------------------------------------

    /// <summary>
    /// The per-release staging folder stays locked for the whole run, so a second run cannot use it.
    /// The lock file is deleted when it is closed.
    /// </summary>
    private static FileStream LockStaging(string staging)
    {
        try
        {
            // FileShare.None makes a second open of the same lock fail with IOException, which is
            // reported as another installer run; DeleteOnClose removes the file when the stream
            // closes.
            return new FileStream(Path.Combine(staging, ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite,
        FileShare.None, 1, FileOptions.DeleteOnClose);
        }
        catch (IOException ex)
        {
            throw new InstallerException(InstallerError.AnotherInstallRunning, staging + " is in use by another installer run.", ex);
        }
    }

    // --- disk / path helpers ------------------------------

    private static void EnsureFreeSpace(string folder, long downloadBytes)
    {
        // Three times the download size plus 64 MB; for example, 100 MB of downloads needs 364 MB
        // free on the staging folder's drive.
        long needed = downloadBytes * 3 + 64L * 1024 * 1024; // download + extracted copies + headroom
        string root = Path.GetPathRoot(Path.GetFullPath(folder));
        // With no drive root for the path, the free-space check is skipped.
        if (root == null)
            return;
        long free = new DriveInfo(root).AvailableFreeSpace;
        if (free < needed)
            throw new InstallerException(InstallerError.DiskFull,
                string.Concat(root, ": ", free / (1024 * 1024), " MB free, about ", needed / (1024 * 1024), " MB needed."),
                null);
    }

    internal static string DownloadPath(string staging, PackageBlob p)
    {
        // Downloads are named by the lowercase SHA-256 plus the format's extension, so identical
        // content maps to the same path.
        return Path.Combine(staging, "downloads", p.Sha256.ToLowerInvariant() + PackageFormats.Extension(p.Format));
    }

    internal static string ExtractDir(string staging, string packageId)
    {
        // The package id "." maps to "_root", and slashes become '~'. For example, "tools/cli"
        // extracts to extract/tools~cli.
        return Path.Combine(staging, "extract", packageId == "." ? "_root" : packageId.Replace('/', '~'));
    }

    // --- state --------------------------------------------

    private InstallState BuildState(InstallRequest request, InstallPlan plan,
                                    Dictionary<string, IReadOnlyList<string>> extracted, InstallState installed)
    {
        ManifestV3 m = request.Manifest;
        // One timestamp serves as UpdatedUtc and, on a fresh install, as InstalledUtc.
        DateTimeOffset now = host.Clock.GetUtcNow();
        // Preserved paths are left out of every package's recorded file list.
        HashSet<string> preserved = ApplyRun.PreservedSet(m, installed);
        InstalledPackage[] packages = plan.Packages.Select(delegate(PlannedPackage p) {
        string target = p.Target;
        // Changed packages record their extracted files under the package target; an empty target
        // means the install root, so names stay as extracted.
        IReadOnlyList<string> files = p.Change != PackageChange.Unchanged
            ? extracted[p.Package.Id].Select(delegate(string f) { return target.Length == 0 ? f : Path.Combine(target, f); }).ToArray()
            : p.Installed.Files; // an unchanged package keeps its recorded files
        // Stored only when the package has never-overwrite paths; an empty list is recorded as
        // null.
        IReadOnlyList<string> never = ManifestRulesV3.NeverOverwritePaths(p.Package);
        return new InstalledPackage(p.Package.Id, m.Version, p.Package.Sha256.ToLowerInvariant(),
        p.Package.Size, p.Package.Format, target, "static", files.Where(delegate(string f) { return !preserved.Contains(f); })
        .ToArray(), never.Count > 0 ? never : null);
}).ToArray();
        // InstalledUtc is carried over from an existing install. Steps are recorded as null when
        // the manifest has none, and shortcuts start empty.
        return new InstallState {
            Product = m.Product, ProductId = m.ProductCode, ProductName = m.ProductName, Edition = m.Edition, Version = m.Version,
            InstallId = request.InstallId, InstallerVersion = InstallerInfo.Version, InstallDir = request.Layout.InstallDir,
            DisplayName = m.Install.DisplayName, UninstallKey = m.Install.UninstallKey, Publisher = m.Publisher,
            Packages = packages, Shortcuts = new InstalledShortcut[0],
            Steps = m.StepsOrEmpty.Count > 0 ? m.StepsOrEmpty : null,
            InstalledUtc = installed?.InstalledUtc ?? now,
            UpdatedUtc = now };
    }

    // --- helpers ------------------------------------------

    private static InstallerError ClassifyIo(Exception ex)
    {
        if (ex is UnauthorizedAccessException)
            return InstallerError.AccessDenied;
        IOException io = ex as IOException;
        // Only the low 16 bits of the HResult are compared; these two codes are treated as a full
        // disk, and anything else is a generic install failure.
        if (io != null && ((io.HResult & 0xFFFF) == 112 || (io.HResult & 0xFFFF) == 39))
            return InstallerError.DiskFull;
        return InstallerError.InstallFailed;
    }

    private void DeleteQuietly(string staging, FileStream stagingLock)
    {
        // The lock file sits inside the staging folder, so it is closed before the folder is
        // deleted.
        stagingLock.Dispose();
        try
        {
            Directory.Delete(staging, true);
        }
        catch (Exception ex)
        {
            // IO and access errors only leave staging behind and are logged; any other exception
            // propagates.
            if (ex is IOException || ex is UnauthorizedAccessException)
                log.Warn("Staging folder " + staging + " not removed: " + ex.Message);
            else
                throw;
        }
    }

    private readonly ILog log;
    private readonly InstallerHost host;
    private readonly StepRunner runner;
}
