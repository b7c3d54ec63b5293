/*
 * Exercises the install transaction, step planning, uninstall, self-update, close-waiting and
 * state-store reading against a Sandbox. Most tests install V1 from a signed offline bundle, then
 * alter the install folder or the sandbox's ports and run a second operation. They assert on
 * files, the state file, uninstall entries and shortcuts. V1 carries app, data and old; V2 drops
 * old, changes app and keeps data byte-identical, which lets tests tell fetched packages from
 * reused ones. settings.ini is never-overwrite in both, so user edits to it survive.
 */
using System.Text.Json;
using BrareDex.Core.Contracts;
using BrareDex.Core.Install;
using BrareDex.Core.Planning;
using BrareDex.Core.Platform;
using BrareDex.Core.State;
using BrareDex.Core.Update;

namespace BrareDex.Core.Tests;

public sealed class InstallTests : IDisposable
{
    private readonly Sandbox box = new();
    /// <summary>
    /// AppV1 and AppV2 differ only in app.exe and core.dll; settings.ini holds the same default in
    /// both.
    /// </summary>
    private static readonly byte[] AppV1 = Release.Zip(("app.exe", "v1"), ("lib/core.dll", "v1"), ("settings.ini", "default"));
    private static readonly byte[] AppV2 = Release.Zip(("app.exe", "v2"), ("lib/core.dll", "v2"), ("settings.ini", "default"));
    private static readonly byte[] Data = Release.Zip(("readme.txt", "data"));
    private static readonly byte[] Old = Release.Zip(("old.txt", "dropped later"));
    private static readonly ManifestShortcut AppShortcut = new("Demo App", "app.exe", ["startMenu", "desktop"]);

    /// <summary>
    /// Package targets are: app at the install root, data under "data", old under "old". The
    /// shortcut goes to both the start menu and the desktop.
    /// </summary>
    private static ManifestV3 V1 => Release.Manifest("1.0.0",
        [Release.Package("app", AppV1, neverOverwrite: ["settings.ini"]), Release.Package("data", Data, "data"), Release.Package("old", Old, "old")],
        shortcuts: [AppShortcut]);

    /// <summary>
    /// Built anew on each call so a test can attach steps. Without steps it is the plain update.
    /// </summary>
    private static ManifestV3 V2(params ManifestStep[] steps) => Release.Manifest("2.0.0",
        [Release.Package("app", AppV2, neverOverwrite: ["settings.ini"]), Release.Package("data", Data, "data")], steps, [AppShortcut]);

    /// <summary>
    /// Each bundle gets its own sandbox folder holding exactly the zips its manifest lists.
    /// </summary>
    private Task InstallV1() => box.InstallAsync(V1, new OfflinePackageSource(Release.Bundle(box.Dir("v1"), V1, box.Signer, AppV1, Data, Old), box));

    /// <summary>
    /// The manifest passed in is the one signed into the bundle, so a V2 carrying steps needs its
    /// own source.
    /// </summary>
    private IPackageSource V2Source(ManifestV3 m) => new OfflinePackageSource(Release.Bundle(box.Dir("v2"), m, box.Signer, AppV2, Data), box);

    /// <summary>
    /// V1 and V2 share product, edition and root, so V1's layout names the folder both versions
    /// install into.
    /// </summary>
    private string InstallDir => box.Layout(V1).InstallDir;

    private string Read(string rel) => File.ReadAllText(Path.Combine(InstallDir, rel));

    [Fact]
    public async Task FreshInstallFromAnOfflineBundle()
    {
        var bundle = Release.Bundle(box.Dir("bundle"), V1, box.Signer, AppV1, Data, Old);
        // The install uses the manifest returned by verification rather than V1 directly, so the
        // signature check over the bundle's bytes is part of the path.
        var manifest = box.Verifier().VerifySignedManifestV3(File.ReadAllBytes(Path.Combine(bundle, "manifest.json")),
            File.ReadAllText(Path.Combine(bundle, "manifest.json.sig")));

        var result = await box.InstallAsync(manifest, new OfflinePackageSource(bundle, box));

        var layout = box.Layout(manifest);
        // A fresh install fetches all three packages.
        Assert.Equal(("1.0.0", 3), (result.Version, result.PackagesFetched));
        Assert.Equal("v1", Read("lib/core.dll"));
        Assert.Equal("data", Read("data/readme.txt"));
        var state = InstallStateStore.Read(layout.StateFile)!;
        Assert.Equal(["app", "data", "old"], state.Packages.Select(p => p.Id));
        // The install id recorded in install info is the one Sandbox.InstallAsync passes.
        Assert.Equal("install-1", InstallStateStore.ReadInfo(layout.InstallInfoFile)!.InstallId);
        Assert.Equal("1.0.0", box.Entries["demo.release"].DisplayVersion);
        Assert.Equal(layout.InstallDir, box.Entries["demo.release"].InstallLocation);
        Assert.True(File.Exists(Path.Combine(box.StartMenuPrograms, "Demo App.lnk")));
        Assert.True(File.Exists(Path.Combine(box.Desktop, "Demo App.lnk")));
        // No journal is left once the transaction completes.
        Assert.False(File.Exists(layout.JournalFile));
    }

    [Fact]
    public async Task AMissingOrAlteredBundleFileIsRefused()
    {
        var bundle = Release.Bundle(box.Dir("bundle"), V1, box.Signer, AppV1, Data);   // "old" missing
        // With "old" absent from packages/, the error names that package as Subject, and no
        // install folder has been created by the time it is raised.
        var e = await Assert.ThrowsAsync<InstallerException>(() => box.InstallAsync(V1, new OfflinePackageSource(bundle, box)));
        Assert.Equal((InstallerError.OfflineBundleInvalid, "old"), (e.Error, e.Subject));
        Assert.False(Directory.Exists(InstallDir));
    }

    [Fact]
    public async Task UpdateFetchesChangedPackagesRemovesDroppedOnesAndKeepsPreservedFiles()
    {
        await InstallV1();
        // Before the update, the test plants a user edit to the never-overwrite file and a file no
        // package owns.
        File.WriteAllText(Path.Combine(InstallDir, "settings.ini"), "mine");
        File.WriteAllText(Path.Combine(InstallDir, "user.txt"), "not ours");

        var result = await box.InstallAsync(V2(), V2Source(V2()));

        // Only app changed between V1 and V2, so one package is fetched and exactly AppV2's byte
        // count is downloaded; data is reused.
        Assert.Equal(1, result.PackagesFetched);
        Assert.Equal(AppV2.Length, result.BytesFetched);
        Assert.Equal("v2", Read("app.exe"));
        Assert.Equal("mine", Read("settings.ini"));
        Assert.Equal("not ours", Read("user.txt"));
        // old was dropped from V2, so its whole folder is removed.
        Assert.False(Directory.Exists(Path.Combine(InstallDir, "old")));
        var state = InstallStateStore.Read(box.Layout(V1).StateFile)!;
        Assert.Equal(("2.0.0", 2), (state.Version, state.Packages.Count));
        // The preserved file is not recorded as owned, and the uninstall test shows it is left in
        // place.
        Assert.DoesNotContain("settings.ini", state.AllFiles());
    }

    [Fact]
    public async Task AFailingStepRollsBackToThePreviousVersion()
    {
        await InstallV1();
        var failing = V2(Release.Run("tree:app.exe"));
        // Every run step now exits with code 5, which surfaces as ActionFailed.
        box.Answer = _ => Task.FromResult(new ProcessResult(ProcessResultKind.Exited, 5));

        var e = await Assert.ThrowsAsync<InstallerException>(() => box.InstallAsync(failing, V2Source(failing)));

        Assert.Equal(InstallerError.ActionFailed, e.Error);
        // The step ran once, against the updated app.exe inside the install. After that everything
        // reverted: app.exe, the dropped old package, the state version and the uninstall entry's
        // version.
        Assert.Equal(Path.Combine(InstallDir, "app.exe"), box.Runs.Single().FileName);
        Assert.Equal("v1", Read("app.exe"));
        Assert.Equal("dropped later", Read("old/old.txt"));
        Assert.Equal("1.0.0", InstallStateStore.Read(box.Layout(V1).StateFile)!.Version);
        Assert.Equal("1.0.0", box.Entries["demo.release"].DisplayVersion);
    }

    [Fact]
    public async Task AnInterruptedApplyIsRecovered()
    {
        await InstallV1();
        var hanging = V2(Release.Run("tree:app.exe"));
        var stepStarted = new TaskCompletionSource();
        // The answer signals the test and returns a task that never completes. This leaves the
        // transaction suspended mid-step, after the new files are in place.
        box.Answer = _ =>
        {
            stepStarted.SetResult();
            return new TaskCompletionSource<ProcessResult>().Task;   // the machine goes down mid-step
        };
        // Deliberately not awaited; the transaction stays pending for the rest of the test.
        _ = box.InstallAsync(hanging, V2Source(hanging));
        await stepStarted.Task;
        Assert.Equal("v2", Read("app.exe"));
        // The first restore dies once the backup is back (the state file can't be written), before the journal goes.
        var stateFile = box.Layout(V1).StateFile;
        // Replacing the state file with a directory makes writing it throw
        // UnauthorizedAccessException.
        File.Delete(stateFile);
        Directory.CreateDirectory(stateFile);
        Assert.Throws<UnauthorizedAccessException>(() => InstallTransaction.RecoverInterrupted(box.Layout(V1), box.Host));
        // The backup is already restored when the failure hits. The journal is still there, so the
        // next recovery attempt proceeds.
        Assert.Equal("v1", Read("app.exe"));
        Directory.Delete(stateFile);

        // Returns true when a journal was found and recovered. Once the journal is gone, a further
        // call returns false.
        Assert.True(InstallTransaction.RecoverInterrupted(box.Layout(V1), box.Host));

        Assert.Equal("v1", Read("app.exe"));
        Assert.Equal("dropped later", Read("old/old.txt"));
        Assert.False(File.Exists(box.Layout(V1).JournalFile));
        Assert.False(InstallTransaction.RecoverInterrupted(box.Layout(V1), box.Host));
    }

    [Fact]
    public async Task AnUpdateWaitsForNothingThatRunsFromTheInstall()
    {
        await InstallV1();
        // A process whose path lies inside the install folder blocks the update, and Subject
        // carries that process's name.
        box.Processes.Add(new RunningProcess(42, "app", Path.Combine(InstallDir, "app.exe")));
        var e = await Assert.ThrowsAsync<InstallerException>(() => box.InstallAsync(V2(), V2Source(V2())));
        Assert.Equal((InstallerError.ProductRunning, "app"), (e.Error, e.Subject));
    }

    [Fact]
    public void StepsArePlannedByRunOnSkipIfPresentAndForce()
    {
        // StepPaths takes the install folder and a setup folder; ${InstallDir} in detect paths
        // resolves to the first.
        var paths = new StepPaths(box.Dir("install"), box.Dir("setup"));
        File.WriteAllText(Path.Combine(paths.InstallDir, "present.txt"), "");
        // Release is 500 here, so the ">= 600" comparison below fails.
        box.Registry[(RegistryHive.LocalMachine, @"Software\Runtime")] = new() { ["Release"] = 500 };
        box.Apps.Add(new InstalledApp("Runtime Redist x64", "14.2.0"));
        box.ComServers.Add(Path.Combine(paths.InstallDir, "ctl.ocx"));
        var fileThere = new DetectSpecV3("file", Path: "${InstallDir}/present.txt");
        ManifestStep[] steps =
        [
            Release.Run("tree:a.exe", runOn: "install"),
            Release.Run("tree:a.exe", skipIfPresent: true, detect: fileThere),
            Release.Run("tree:a.exe", force: true, detect: fileThere),
            Release.Run("tree:a.exe", skipIfPresent: true),
            Release.Run("tree:a.exe", skipIfPresent: true, detect: new DetectSpecV3("registry", Key: @"HKLM\Software\Runtime", Value: "Release", Compare: ">= 600")),
            Release.Run("tree:a.exe", skipIfPresent: true, detect: new DetectSpecV3("installedApp", Name: "Runtime Redist", MinVersion: "14.0")),
            new("registerCom", "tree:ctl.ocx", null, null, null, 32, false, true, false, "both", null, null),
            new("windowsFeature", null, "NetFx3", null, null, null, false, true, false, "both", null, null),
        ];

        // Planned as an update. Decisions in order: the install-only step is skipped; the present
        // file with skipIfPresent is skipped; force runs despite detection; skipIfPresent without
        // a detect spec is skipped on update; registry 500 fails ">= 600", so it runs; the
        // installed app at 14.2.0 meets minimum 14.0, so it is skipped; ctl.ocx is registered, so
        // it is skipped; NetFx3 is unknown (null), so it runs.
        var planned = new StepsV3(box, box, box).Plan(steps, freshInstall: false, paths).Select(p => p.Decision);

        Assert.Equal([StepDecision.SkipRunOn, StepDecision.SkipPresent, StepDecision.Run, StepDecision.SkipNoDetectOnUpdate,
            StepDecision.Run, StepDecision.SkipPresent, StepDecision.SkipPresent, StepDecision.Run], planned);
    }

    [Fact]
    public async Task UninstallRemovesWhatTheInstallOwnsAndKeepsTheRest()
    {
        await InstallV1();
        File.WriteAllText(Path.Combine(InstallDir, "user.txt"), "not ours");
        var settings = box.Dir("roaming/Demo");
        // SettingsDir is pointed at a folder that a default uninstall must leave alone.
        var layout = box.Layout(V1) with { SettingsDir = settings };

        var result = await new Uninstaller(box.Host).RunAsync(layout, new UninstallOptions(), CancellationToken.None);

        Assert.Equal("1.0.0", result.Version);
        // Only the preserved settings.ini and the unowned user.txt remain in the install folder.
        Assert.Equal(["settings.ini", "user.txt"], Directory.EnumerateFileSystemEntries(InstallDir).Select(Path.GetFileName).Order());
        Assert.Empty(box.Entries);
        Assert.Empty(Directory.EnumerateFiles(box.StartMenuPrograms));
        Assert.True(Directory.Exists(settings));
        // A second uninstall finds nothing installed and reports NotInstalled.
        var again = await Assert.ThrowsAsync<InstallerException>(() => new Uninstaller(box.Host).RunAsync(layout, new UninstallOptions(), CancellationToken.None));
        Assert.Equal(InstallerError.NotInstalled, again.Error);
    }

    [Fact]
    public async Task UninstallWithDataHandsASharedFolderOverToAnotherInstallation()
    {
        // A beta edition with its own root folder installs alongside V1.
        var beta = Release.Manifest("1.0.0", [Release.Package("app", AppV1)], edition: "beta", root: "Demo Beta");
        await InstallV1();
        await box.InstallAsync(beta, new OfflinePackageSource(Release.Bundle(box.Dir("beta"), beta, box.Signer, AppV1), box));
        var shared = box.Dir("local/DemoShared");
        var data = box.Dir("local/DemoBetaData");
        // Settings and data are removed, and DemoShared is named as a folder shared between
        // installations.
        var options = new UninstallOptions(RemoveSettingsAndData: true, SharedDataFolders: ["DemoShared", ".."]);

        var first = await new Uninstaller(box.Host).RunAsync(box.Layout(beta) with { DataDir = data }, options, CancellationToken.None);

        // During beta's uninstall V1 is still installed, so DemoShared is handed over to V1's
        // install folder instead of being deleted, while beta's own data folder and install folder
        // go.
        Assert.Equal([$"DemoShared → {InstallDir}"], first.HandedOver);
        Assert.True(Directory.Exists(shared));
        Assert.False(Directory.Exists(data));
        Assert.False(Directory.Exists(box.Layout(beta).InstallDir));

        // This is the last installation, so the shared folder is removed. SettingsDir set to the
        // local app data folder itself is kept and reported with a known-folder warning.
        var last = await new Uninstaller(box.Host).RunAsync(box.Layout(V1) with { SettingsDir = box.LocalAppData }, options, CancellationToken.None);

        Assert.Empty(last.HandedOver);
        Assert.False(Directory.Exists(shared));
        // No user.txt was planted in this test, so only the preserved settings.ini remains.
        Assert.Equal(["settings.ini"], Directory.EnumerateFileSystemEntries(InstallDir).Select(Path.GetFileName));
        Assert.True(Directory.Exists(box.LocalAppData));
        Assert.Contains(last.Warnings, w => w.Contains("known folder"));
    }

    [Fact]
    public async Task UninstallRefusesWhileTheProductRuns()
    {
        await InstallV1();
        box.Processes.Add(new RunningProcess(7, "app", Path.Combine(InstallDir, "app.exe")));
        var e = await Assert.ThrowsAsync<InstallerException>(() => new Uninstaller(box.Host).RunAsync(box.Layout(V1), new UninstallOptions(), CancellationToken.None));
        Assert.Equal(InstallerError.ProductRunning, e.Error);
        // The refusal happens before any file is removed.
        Assert.True(File.Exists(Path.Combine(InstallDir, "app.exe")));
    }

    [Fact]
    public async Task CleanReinstallOverABrokenStateStartsFresh()
    {
        await InstallV1();
        File.WriteAllText(Path.Combine(InstallDir, "user.txt"), "left by the broken install");
        // A torn state file plus a leftover user file: clean reinstall still removes the install
        // folder and the uninstall entry.
        File.WriteAllText(box.Layout(V1).StateFile, "{ torn");

        new Uninstaller(box.Host).PrepareCleanReinstall(V1, box.Layout(V1), false, null, null);

        Assert.False(Directory.Exists(InstallDir));
        Assert.Empty(box.Entries);
        // A normal install afterwards succeeds on the emptied folder.
        await InstallV1();
        Assert.Equal("v1", Read("app.exe"));
    }

    [Fact]
    public async Task SelfUpdatePreparesTheInstallerThatTheReleaseCarries()
    {
        // The installer zip packs the assembly that holds InstallerInfo under the name
        // BrareDex.exe. It is then renamed to its hash so the offline source finds it.
        var zipPath = Path.Combine(box.Dir("bundle/packages"), "installer.zip");
        using (var archive = System.IO.Compression.ZipFile.Open(zipPath, System.IO.Compression.ZipArchiveMode.Create))
            System.IO.Compression.ZipFileExtensions.CreateEntryFromFile(archive, typeof(InstallerInfo).Assembly.Location, "BrareDex.exe");
        var zip = File.ReadAllBytes(zipPath);
        File.Move(zipPath, Path.Combine(box.Dir("bundle/packages"), Release.Sha(zip) + ".zip"));
        var source = new OfflinePackageSource(box.Dir("bundle"), box);
        // The installer travels as an ordinary package targeted at .installer/bin, with min as the
        // manifest's minimum installer version.
        ManifestV3 WithInstaller(string min) => Release.Manifest("2.0.0",
            [Release.Package("app", AppV2), Release.Package(".installer/bin", zip, ".installer/bin")], minInstaller: min);

        // Requiring exactly the running InstallerInfo.Version succeeds and stages the executable
        // under a per-version folder in local app data.
        var path = await new SelfUpdater(box, box).PrepareAsync(WithInstaller(InstallerInfo.Version), source, null, CancellationToken.None);

        Assert.Equal(Path.Combine(box.LocalAppData, "Ellenex", "Installer", "self", "2.0.0", "bin", "BrareDex.exe"), path);
        // A minimum above the running version is refused. So is V1, which carries no installer
        // package, with the same InstallerTooOld error.
        var e = await Assert.ThrowsAsync<InstallerException>(() => new SelfUpdater(box, box).PrepareAsync(WithInstaller("99.0.0"), source, null, CancellationToken.None));
        Assert.Equal(InstallerError.InstallerTooOld, e.Error);
        e = await Assert.ThrowsAsync<InstallerException>(() => new SelfUpdater(box, box).PrepareAsync(V1, source, null, CancellationToken.None));
        Assert.Equal(InstallerError.InstallerTooOld, e.Error);
    }

    [Fact]
    public async Task ProductCloseWaiterAsksOnceAndWaitsForTheProductOnly()
    {
        // Both processes sit under the install folder, but the one under InstallerBinDir is the
        // installer itself and must not be asked to close.
        var layout = new InstallLayout(box.Dir("app"), "", "");
        var asked = new List<int>();
        box.Processes.Add(new RunningProcess(1, "app", Path.Combine(layout.InstallDir, "app.exe")));
        box.Processes.Add(new RunningProcess(2, "BrareDex", Path.Combine(layout.InstallerBinDir, "BrareDex.exe")));
        var requester = new CloseOnRequest(box, asked);
        var waiter = new ProductCloseWaiter(box, requester, TimeSpan.FromMilliseconds(10));

        // Only pid 1 is asked, once; closing removes it, so the wait succeeds.
        Assert.True(await waiter.WaitAsync(layout, null, CancellationToken.None));
        Assert.Equal([1], asked);

        // A process that refuses to close keeps the wait polling every 10 ms until the 100 ms
        // cancellation. The wait then returns false, having reported progress along the way.
        box.Processes.Add(new RunningProcess(3, "stubborn", Path.Combine(layout.InstallDir, "x.exe")));
        requester.Closes = false;
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(100));
        var seen = 0;
        Assert.False(await waiter.WaitAsync(layout, _ => seen++, cts.Token));
        Assert.True(seen > 0);
    }

    /// <summary>
    /// Records every pid asked and, when Closes is true, removes that process from the sandbox as
    /// if it had exited.
    /// </summary>
    private sealed class CloseOnRequest(Sandbox box, List<int> asked) : ISaveAndCloseRequester
    {
        public bool Closes { get; set; } = true;

        public Task<bool> RequestAsync(RunningProcess process, CancellationToken ct)
        {
            asked.Add(process.Id);
            if (Closes) box.Processes.Remove(process);
            return Task.FromResult(Closes);
        }
    }

    [Fact]
    public void TheStateStoreReadsAV1RecordAndAdoptsIt()
    {
        var layout = new InstallLayout(box.Dir("Programs/Ixlabs/Demo"), "", "");
        Directory.CreateDirectory(layout.InstallerDir);
        // A legacy record: flat file list, shortcuts, and no schema or packages.
        File.WriteAllText(layout.StateFile, """{"productId":"DemoCode","productName":"Demo","version":"0.9","files":["a.exe"],"shortcuts":[{"name":"Demo","target":"a.exe"}]}""");

        // The second argument supplies the product name used when reading a legacy record.
        var state = InstallStateStore.Read(layout.StateFile, "Demo")!;

        Assert.True(state.IsLegacyV1);
        Assert.Equal(("Demo", layout.InstallDir, "DemoCode"), (state.Product, state.InstallDir, state.UninstallKey));
        Assert.Equal(["a.exe"], state.AllFiles());
        // Adopting a V1 record marks every package of the new manifest as Changed, because the old
        // record has a file list but no packages.
        var plan = DeltaPlanner.Plan(V1, state);
        Assert.True(plan.AdoptsV1);
        Assert.All(plan.Packages, p => Assert.Equal(PackageChange.Changed, p.Change));

        var classic = Path.Combine(box.Dir("local/BrareDex"), "Demo.json");
        // The older per-product JSON under local app data carries installDir directly.
        // JsonSerializer.Serialize quotes and escapes the path so it embeds as valid JSON.
        File.WriteAllText(classic, $$"""{"productId":"DemoCode","version":"0.9","installDir":{{JsonSerializer.Serialize(layout.InstallDir)}}}""");
        Assert.Equal(layout.InstallDir, InstallStateStore.Read(classic, "Demo")!.InstallDir);

        // A record claiming schema 1 but lacking everything else is rejected as InstallFailed
        // instead of being adopted.
        File.WriteAllText(layout.StateFile, """{"schema":1}""");
        Assert.Equal(InstallerError.InstallFailed, Assert.Throws<InstallerException>(() => InstallStateStore.Read(layout.StateFile)).Error);
    }

    public void Dispose() => box.Dispose();
}
