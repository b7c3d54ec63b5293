using BrareDex.Core.Contracts;
using BrareDex.Core.Platform;
using BrareDex.Core.Trust;

namespace BrareDex.Core.Install;

/// <summary>
/// Runs the user actions of a package. Commands are never run through a shell
/// (<c>UseShellExecute=false</c>); the arguments are passed as a single string. An MSI package is
/// run through <c>msiexec.exe</c>. An action's file is a local file from the setup directories
/// (<c>ActionItem.Path</c>); a URL is rejected.
/// </summary>
internal sealed class StepRunner
{
    private InstallerHost _host;
    private readonly ILog _log;

    public StepRunner(InstallerHost host)
    {
        _host = host;
        _log = _host.Log;
    }

    /// <summary>
    /// Runs an action, unless its <b>detection</b> says it is already present. A URL is rejected and
    /// the file must exist before anything runs; an MSI is installed through msiexec. The command is
    /// started directly, never through a shell. Returns whether it called for a restart.
    /// </summary>
    public async Task<bool> RunActionAsync(ActionItem action, Placeholders placeholders, Detector detector)
    {
        var what = action.Description ?? action.Path;
        // Detected → nothing to do.
        if (await detector.IsPresentAsync(action.Detect, placeholders, CancellationToken.None).ConfigureAwait(false))
        {
            _log.Info($"Action {what}: present — skipped.");
            return false;
        }
        // Only an absolute URI with a non-file scheme is rejected; relative paths and file: URIs
        // fall through and are resolved as local paths.
        if (Uri.TryCreate(action.Path, UriKind.Absolute, out var direct) && !direct.IsFile)
        {
            throw new InstallerException(InstallerError.ActionFailed,
                $"Action {what}: {action.Path} is a URL — only files from verified packages run.")
                { Subject = what };
        }
        // Placeholders are expanded before the existence check, so the check applies to the real
        // path that will be started.
        var file = placeholders.ExpandPath(action.Path);
        if (!File.Exists(file))
            throw new InstallerException(InstallerError.ActionFailed, $"Action {what}: {file} not found.") { Subject = what };

        // An MSI is recognised either by the declared type or by the extension, so a typed action
        // with any file name still goes through msiexec.
        var msi = string.Equals(action.Type, "msi", StringComparison.OrdinalIgnoreCase)
            || file.EndsWith(".msi", StringComparison.OrdinalIgnoreCase);
        var args = placeholders.Expand(action.Args ?? string.Empty);
        // Arguments that already contain "/i " are taken as a complete msiexec command line and
        // passed through unchanged, so the file is not added a second time.
        if (msi && !args.Contains("/i ", StringComparison.OrdinalIgnoreCase))
        {
            // `path` names the file; arguments on the manifest replace the default silent switches.
            args = "/i \"" + file + "\" " + (args.Length == 0 ? "/qn /norestart" : args);
        }
        // An explicit list replaces the defaults entirely; an empty list counts as none given.
        // Defaults follow the MSI test above, so "setup.msi" and a typed msi of any name yield
        // [0, 1641, 3010].
        var success = action.SuccessExitCodes is { Count: > 0 } given
            ? given.ToArray() : DefaultSuccessCodes(msi ? ".msi" : file);
        return await RunElevatableAsync(
            what, msi ? "msiexec.exe" : file, args,
            action.Elevate == true, action.WaitForExit != false, success,
            InstallerError.ActionFailed).ConfigureAwait(false);
    }

    /// <summary>0 means success; for an MSI also 1641/3010 (restart initiated/required).</summary>
    public static int[] DefaultSuccessCodes(string path) =>
        path.EndsWith(".msi", StringComparison.OrdinalIgnoreCase) ? [0, 1641, 3010] : [0];

    /// <summary>
    /// Runs one command. Returns whether the command asked for a restart
    /// (msiexec's 1641/3010). Not started, or an exit code that is not a success → typed
    /// <paramref name="failure"/>; administrator rights refused and not retried →
    /// <see cref="InstallerError.ElevationCancelled"/>.
    /// </summary>
    public async Task<bool> RunElevatableAsync(string what, string file, string args,
        bool elevate, bool wait, int[] ok, InstallerError failure)
    {
        while (true)
        {
            _log.Info($"Running {(elevate ? "[elevated] " : "")}{file} {args}");
            // The working directory is the file's own folder only for a rooted path; a bare name
            // such as "msiexec.exe" gets none.
            var result = await _host.Processes.RunAsync(
                new ProcessRequest(file, args, Path.IsPathRooted(file) ? Path.GetDirectoryName(file) : null,
                    Elevate: elevate, WaitForExit: wait, Timeout: null), CancellationToken.None).ConfigureAwait(false);
            switch (result.Kind)
            {
                // A process started without waiting has no exit code, so it is treated as success
                // and never as a restart request.
                case ProcessResultKind.Launched:
                    return false;
                // This guard must stay ahead of the plain Exited case; a custom success list can
                // accept a code without it meaning a restart.
                case ProcessResultKind.Exited when ok.Contains(result.ExitCode):
                    _log.Info($"{what}: exit {result.ExitCode} (success).");
                    // Only 1641 and 3010 mean a restart, whatever the success list holds; a list
                    // that accepts 5 returns false on 5.
                    return result.ExitCode is 1641 or 3010;
                case ProcessResultKind.Exited:
                    throw new InstallerException(failure,
                        $"{what}: exit code {result.ExitCode} (success = {string.Join(", ", ok)}).")
                        { Subject = what };
                case ProcessResultKind.ElevationCancelled:
                    _log.Warn(what + ": the administrator prompt was cancelled.");
                    // Each accepted retry starts the whole command again; the loop runs as long as
                    // the user keeps choosing to retry.
                    if (await _host.Prompts.RetryAfterElevationCancelledAsync(what, CancellationToken.None).ConfigureAwait(false))
                        continue;
                    throw new InstallerException(InstallerError.ElevationCancelled,
                        what + ": administrator rights were needed and refused.") { Subject = what };
                default:
                    throw new InstallerException(failure, $"{what}: could not start ({result.Kind}: {result.Error}).")
                        { Subject = what };
            }
        }
    }
}

/// <summary>The directories of a version 3 package's steps.</summary>
/// <param name="InstallDir">Application directory (<c>${InstallDir}</c>).</param>
/// <param name="SetupDir">Temporary setup directory (<c>${SetupDir}</c>).</param>
public sealed record StepPaths(string InstallDir, string SetupDir)
{
    /// <summary>
    /// Replaces <c>${InstallDir}</c> and <c>${SetupDir}</c> by these paths, then expands the
    /// environment variables (<c>%…%</c>).
    /// </summary>
    public string Expand(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Placeholders are replaced first and environment variables afterwards, so a %…% that
        // appears inside a substituted directory is expanded as well. The match is ordinal and
        // case-sensitive, so "${installdir}" stays as it is.
        return Environment.ExpandEnvironmentVariables(
            text.Replace("${InstallDir}", InstallDir, StringComparison.Ordinal)
                .Replace("${SetupDir}", SetupDir, StringComparison.Ordinal));
    }

    /// <summary>
    /// The step's file: in the install directory or in the setup directory, as its file reference says.
    /// </summary>
    public string FileOf(ManifestStep step)
    {
        ArgumentNullException.ThrowIfNull(step);
        // An unparsable file reference is a manifest error rather than a missing file.
        var reference = ManifestRulesV3.StepFile(step.File)
            ?? throw new InstallerException(InstallerError.ManifestInvalid, $"step {step.Type}: file '{step.File}'.");
        return Path.Combine(reference.Tree ? InstallDir : SetupDir, reference.Path);
    }
}

/// <summary>
/// Plans the version 3 steps and builds their commands (ADR-005 v2). The rules that say
/// <i>whether</i> a step runs are pure — given the state, not asked of it. A step's command is
/// started directly, never through a shell, with success codes per manifest.
/// <see cref="SetupPackagesFor"/> says which setup packages hold the files of the steps.
/// </summary>
public sealed partial class StepsV3
{
    private IStepProbe _probe;
    private IRegistryReader _registry;
    private ILog _log;

    public StepsV3(IStepProbe probe, IRegistryReader registry, ILog log)
    {
        _probe = probe;
        _registry = registry;
        _log = log;
    }

    /// <summary>
    /// Whether a step runs now — three axes in this order: <c>runOn</c>
    /// (freshInstall), <c>skipIfPresent</c> (detection), <c>force</c> (overrides the skip).
    /// <paramref name="isPresent"/> is asked only when the skip could change the outcome.
    /// </summary>
    public static StepDecision Decide(ManifestStep step, bool freshInstall, Func<bool> isPresent)
    {
        ArgumentNullException.ThrowIfNull(step);
        ArgumentNullException.ThrowIfNull(isPresent);
        // Any runOn other than "install" or "update", null included, means the step runs every
        // time.
        var wanted = step.RunOn switch
        {
            StepRunOn.Install => freshInstall,
            StepRunOn.Update => !freshInstall,
            _ => true,
        };
        if (!wanted) return StepDecision.SkipRunOn;
        // Forced, or no skip asked for: run.
        if (step.Force || !step.SkipIfPresent) return StepDecision.Run;
        // A run step without detection runs on a fresh install and is skipped on an update.
        if (step.Type == StepTypes.Run && step.Detect is null)
            return freshInstall ? StepDecision.Run : StepDecision.SkipNoDetectOnUpdate;
        return isPresent() ? StepDecision.SkipPresent : StepDecision.Run;
    }

    /// <summary>
    /// Each step with its decision, in manifest order. Each decision is logged.
    /// </summary>
    public IReadOnlyList<(ManifestStep Step, StepDecision Decision)> Plan(
        IReadOnlyList<ManifestStep> steps, bool freshInstall, StepPaths paths)
    {
        ArgumentNullException.ThrowIfNull(steps);
        var planned = new List<(ManifestStep, StepDecision)>(steps.Count);
        foreach (var step in steps)
        {
            // Detection runs lazily inside Decide, so steps filtered out by runOn or forced never
            // touch the registry or the disk.
            var decision = Decide(step, freshInstall, () => IsPresent(step, paths));
            _log.Info($"Step {Describe(step)}: {decision}.");
            planned.Add((step, decision));
        }
        return planned;
    }

    /// <summary>
    /// The setup packages that hold the files of the given steps — only files from the setup
    /// directory, not from the install directory. Names compare case-insensitively.
    /// </summary>
    public static IReadOnlySet<string> SetupPackagesFor(IEnumerable<ManifestStep> running)
    {
        ArgumentNullException.ThrowIfNull(running);
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var step in running)
        {
            // Install-directory files already exist on disk, so only setup-directory files need
            // their package. Several files in the same package add it once.
            if (ManifestRulesV3.StepFile(step.File) is { Tree: false, Path: { } componentFile })
                names.Add(ManifestRulesV3.SetupPackageOf(componentFile));
        }
        return names;
    }

    /// <returns>The file to run and its arguments — direct process launch, never a shell.</returns>
    public (string File, string Args, int[] Success) Command(ManifestStep step, StepPaths paths)
    {
        ArgumentNullException.ThrowIfNull(step);
        ArgumentNullException.ThrowIfNull(paths);
        switch (step.Type)
        {
            case StepTypes.Run:
                var file = paths.FileOf(step);
                var args = paths.Expand(step.Arguments ?? string.Empty);
                var success = step.SuccessExitCodes is { Count: > 0 } given
                    ? given.ToArray() : StepRunner.DefaultSuccessCodes(file);
                // Unlike RunActionAsync, a step's arguments are always appended after "/i", even
                // when they already contain one.
                return file.EndsWith(".msi", StringComparison.OrdinalIgnoreCase)
                    ? ("msiexec.exe", "/i \"" + file + "\"" + (args.Length == 0 ? " /qn /norestart" : " " + args), success)
                    : (file, args, success);
            case StepTypes.RegisterCom:
                // A missing Bits is treated as 32. A 32-bit DLL on 64-bit Windows needs the 32-bit
                // regsvr32, which lives in SysWOW64; everything else uses System32.
                var systemFolder = (step.Bits ?? 32) == 32 && _probe.Is64BitOperatingSystem ? "SysWOW64" : "System32";
                return (Path.Combine(_probe.WindowsDirectory, systemFolder, "regsvr32.exe"),
                    "/s \"" + paths.FileOf(step) + "\"", [0]);
            case StepTypes.WindowsFeature:
                // DISM is part of Windows; 3010 = enabled, restart needed.
                return (Path.Combine(_probe.WindowsDirectory, "System32", "dism.exe"),
                    "/Online /Enable-Feature /FeatureName:" + step.Feature + " /All /NoRestart", [0, 3010]);
            default:
                throw new InstallerException(InstallerError.ManifestInvalid, $"step type '{step.Type}'.");
        }
    }

    /// <summary>
    /// Whether a step's work is already there: a run step by its <c>detect</c>, a COM server by its
    /// registration, a Windows feature by its state (unknown counts as absent).
    /// </summary>
    private bool IsPresent(ManifestStep step, StepPaths paths) => step.Type switch
    {
        StepTypes.Run => step.Detect is { } d && Detect(d, paths),
        StepTypes.RegisterCom => _probe.IsComRegistered(paths.FileOf(step), step.Bits ?? 32),
        StepTypes.WindowsFeature => step.Feature is { } f && _probe.IsWindowsFeatureEnabled(f) == true,
        _ => false,
    };

    private bool Detect(DetectSpecV3 d, StepPaths paths) => d.Kind switch
    {
        DetectKinds.InstalledApp => DetectSpec.ParseVersion(d.MinVersion) is var min
            && _probe.InstalledApps().Any(a => a.DisplayName.StartsWith(d.Name, StringComparison.OrdinalIgnoreCase)
                && (min is null || DetectSpec.ParseVersion(a.DisplayVersion) is { } v && v >= min)),
        DetectKinds.File => File.Exists(paths.Expand(d.Path)),
        DetectKinds.Registry => DetectSpec.ParseRegistry(d.Key + (string.IsNullOrWhiteSpace(d.Value) ? string.Empty : "|" + d.Value)
            + (string.IsNullOrWhiteSpace(d.Compare) ? string.Empty : d.Compare.Replace(" ", string.Empty, StringComparison.Ordinal)))
            is { } spec && spec.IsSatisfied(_registry),
        _ => false,
    };

    /// <summary>A step's display name, the manifest's <c>description.en</c> first.</summary>
    public static string Describe(ManifestStep step)
    {
        ArgumentNullException.ThrowIfNull(step);
        // Falls back to feature, then file, then type, so a name is always produced as long as the
        // type is set.
        return step.Description?.En ?? step.Feature ?? step.File ?? step.Type;
    }
}
