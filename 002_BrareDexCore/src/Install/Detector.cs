using BrareDex.Core.Contracts;
using BrareDex.Core.Platform;

namespace BrareDex.Core.Install;

/// <summary>
/// Decides if the app is already installed by looking at the manifest
/// <see cref="DetectRule"/> cases: registry (<see cref="RegistryDetect"/>),
/// path (file must exist) and command (exit code 0). The first case that
/// matches means the app is present.
/// </summary>
public sealed class Detector
{
    private readonly IRegistryReader registry;
    private readonly IProcessRunner processes;
    private readonly ILog log;

    public Detector(IRegistryReader registry, IProcessRunner processes, ILog log)
    {
        this.registry = registry;
        this.processes = processes;
        this.log = log;
    }

    /// <summary>True as soon as any rule returns a present indication.</summary>
    public async Task<bool> IsPresentAsync(DetectRule? rule, Placeholders placeholders, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(placeholders);
        if (rule is null) return false;

        // Registry is checked first, then file, then command; the cheaper checks can avoid
        // starting a process.
        var registryRule = DetectSpec.ParseRegistry(rule.Registry);
        if (registryRule is not null && registryRule.IsSatisfied(registry))
        {
            log.Info($"Detect: registry {rule.Registry} → present.");
            return true;
        }

        // The path is expanded before the check, so "${InstallDir}\app.exe" resolves to the
        // computed install directory.
        if (!string.IsNullOrWhiteSpace(rule.FileExists)
            && File.Exists(placeholders.Expand(rule.FileExists)))
        {
            log.Info($"Detect: file {rule.FileExists} → present.");
            return true;
        }

        if (!string.IsNullOrWhiteSpace(rule.Command))
        {
            // Runs through cmd.exe so shell syntax (`if exist ... exit /b`, pipes)
            // works; the timeout keeps a hanging detect command from freezing setup.
            var outcome = await processes.RunAsync(new ProcessRequest(
                FileName: "cmd.exe",
                Arguments: "/c " + placeholders.Expand(rule.Command),
                WorkingDirectory: null,
                Elevate: false,
                WaitForExit: true,
                Timeout: CommandTimeout), ct).ConfigureAwait(false);
            // A timeout is logged and falls through to not present instead of failing detection.
            if (outcome.Kind == ProcessResultKind.TimedOut)
            {
                log.Warn($"Detect: command '{rule.Command}' timed out after {CommandTimeout.TotalSeconds:0} s → not present.");
            }
            else if (outcome is { Kind: ProcessResultKind.Exited, ExitCode: 0 })
            {
                log.Info($"Detect: command '{rule.Command}' exit 0 → present.");
                return true;
            }
        }

        return false;
    }

    /// <summary>Detect command timeout, so a hanging command does not block forever.</summary>
    public static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(60);
}
