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
