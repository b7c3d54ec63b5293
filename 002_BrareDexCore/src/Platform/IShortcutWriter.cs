namespace BrareDex.Core.Platform;

/// <summary>Writes a Windows .lnk - opaque COM, so the engine reaches it only through this port.</summary>
public interface IShortcutWriter
{
    /// <summary>
    /// Arguments, working directory and icon may be null and are then left unset.
    /// </summary>
    void Create(string shortcutPath, string targetPath, string? arguments, string? workingDirectory, string? iconPath);
}
