/*
 * Logging port with three severities, where only Error can also carry an exception.
 */
namespace BrareDex.Core.Platform;

public interface ILog
{
    void Info(string message);
    void Warn(string message);
    void Error(string message, Exception? ex = null);
}
