namespace BrareDex.Core.Platform;

/// <summary>The machine's bitness and windows directory, plus the probes placement steps need: the installed programs list, COM registration and Windows features.</summary>
public interface IStepProbe
{
    IReadOnlyList<InstalledApp> InstalledApps();
    /// <summary>
    /// Bits is 32 or 64, which selects the registry view that is checked.
    /// </summary>
    bool IsComRegistered(string filePath, int bits);
    /// <summary>
    /// Null when the feature's state cannot be determined.
    /// </summary>
    bool? IsWindowsFeatureEnabled(string feature);
    bool Is64BitOperatingSystem { get; }
    string WindowsDirectory { get; }
}
