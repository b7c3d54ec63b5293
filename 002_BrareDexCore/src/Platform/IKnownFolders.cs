namespace BrareDex.Core.Platform;

/// <summary>
/// The only source of well-known folders. These are never paths from a manifest or from user input,
/// so nothing reachable under one of them is wiped by the engine's own destructive operations.
/// </summary>
public interface IKnownFolders
{
    /// <summary>
    /// These come from the platform, never a manifest, so destructive operations can't be aimed at
    /// them.
    /// </summary>
    string LocalAppData { get; }
    string RoamingAppData { get; }
    string StartMenuPrograms { get; }
    string Desktop { get; }
}
