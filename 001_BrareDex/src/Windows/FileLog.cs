/*
 * Appends timestamped, level-tagged lines to logs/<name>.log under the installer's home. A lock
 * serialises writes from one instance, and a failed append is dropped. WindowsKnownFolders maps
 * the four folder names to this user's Windows special folders.
 */
using System.IO;
using System.Globalization;
using BrareDex.Core.Install;
using BrareDex.Core.Platform;

namespace BrareDex.Windows;

/// <summary>The log file under the installer's own folder; a line that can't be written is dropped.</summary>
public sealed class FileLog : ILog
{
    /// <summary>
    /// The lock covers this instance only; other instances or processes writing the same file are
    /// not serialised.
    /// </summary>
    private readonly object gate = new();

    public FileLog(IKnownFolders folders, string name)
    {
        FilePath = Path.Combine(InstallLayout.InstallerHome(folders), "logs", name + ".log");
        // Creating the logs folder up front keeps the first append from failing on a missing
        // directory.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
    }

    public string FilePath { get; }

    public void Info(string message) => Write("INFO ", message);
    public void Warn(string message) => Write("WARN ", message);
    /// <summary>
    /// The exception's full text, including its stack, goes on the lines after the message.
    /// </summary>
    public void Error(string message, Exception? ex = null) => Write("ERROR", ex is null ? message : message + Environment.NewLine + ex);

    private void Write(string level, string message)
    {
        // Local time in a fixed invariant format, for example 2000-01-31 13:05:09.042.
        var line = $"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)} {level} {message}{Environment.NewLine}";
        lock (gate)
        {
            try { File.AppendAllText(FilePath, line); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* the log never stops the work */ }
        }
    }
}

/// <summary>The folders Windows names for this user.</summary>
public sealed class WindowsKnownFolders : IKnownFolders
{
    public string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    public string RoamingAppData => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    public string StartMenuPrograms => Environment.GetFolderPath(Environment.SpecialFolder.Programs);
    public string Desktop => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
}
