/*
 * Read-only registry port that checks whether a key exists or reads one named value.
 */
namespace BrareDex.Core.Platform;

public interface IRegistryReader
{
    bool KeyExists(RegistryHive hive, string keyPath);
    object? GetValue(RegistryHive hive, string keyPath, string valueName);
}
