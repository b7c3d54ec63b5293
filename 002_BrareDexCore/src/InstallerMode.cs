namespace BrareDex.Core;

/// <summary>The operation the installer was started for.</summary>
public enum InstallerMode
{
    /// <summary>
    /// Interactive is a fresh install driven by the person.
    /// </summary>
    Interactive,
    Update,
    Uninstall,
}
