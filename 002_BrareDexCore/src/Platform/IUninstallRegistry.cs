namespace BrareDex.Core.Platform;

public interface IUninstallRegistry
{
    void Write(UninstallEntry entry);
    /// <summary>
    /// Null when no entry exists under that key.
    /// </summary>
    UninstallEntry? Read(string key);
    void Remove(string key);
}

/// <summary>One entry of the per-user uninstall list (Apps &amp; features), under its key.</summary>
public sealed record UninstallEntry(
    string Key,
    string DisplayName,
    string DisplayVersion,
    string Publisher,
    string InstallLocation,
    string DisplayIcon,
    string UninstallString,
    long EstimatedSizeKb);
