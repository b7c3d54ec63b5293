namespace BrareDex.Core.Platform;

/// <summary>Processes whose image is under a folder - so a locked DLL is named before anything is written.</summary>
public interface IRunningProcesses
{
    /// <summary>
    /// Run before writing, so a locked file's owner can be named first.
    /// </summary>
    IReadOnlyList<RunningProcess> FindUnder(string folder);
}

/// <summary>A running process and the image it was started from.</summary>
public sealed record RunningProcess(int Id, string Name, string Path);
