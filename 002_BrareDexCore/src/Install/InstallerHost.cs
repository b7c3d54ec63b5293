using BrareDex.Core.Platform;

namespace BrareDex.Core.Install;

/// <summary>
/// Every platform facility the engine needs, bundled so signatures stay short. Production wires the real ones
/// (the app layer); tests the fakes.
/// </summary>
public sealed record InstallerHost(
    IKnownFolders Folders,
    IRegistryReader Registry,
    IProcessRunner Processes,
    IShortcutWriter Shortcuts,
    IUninstallRegistry Uninstall,
    IRunningProcesses Running,
    IUserPrompts Prompts,
    ILog Log,
    TimeProvider Clock,
    IStepProbe? Probe = null)
{
    /// <summary>The probe, or <see cref="NoStepProbe"/> when the host wired none.</summary>
    public IStepProbe StepProbe => Probe ?? NoStepProbe.Instance;
}

/// <summary>The inert probe — nothing installed, no feature scraped.</summary>
public sealed class NoStepProbe : IStepProbe
{
    /// <summary>The singleton instance.</summary>
    public static readonly NoStepProbe Instance = new();

    /// <inheritdoc />
    public IReadOnlyList<InstalledApp> InstalledApps() => [];

    /// <inheritdoc />
    public bool Is64BitOperatingSystem => true;

    /// <inheritdoc />
    public string WindowsDirectory => @"C:\Windows";

    /// <inheritdoc />
    public bool IsComRegistered(string filePath, int bits) => false;

    /// <inheritdoc />
    public bool? IsWindowsFeatureEnabled(string feature) => null;
}
