namespace BrareDex.Core.Platform;

public enum ProcessResultKind
{
    Exited,
    /// <summary>
    /// Started without waiting for it to exit, so no exit code is available.
    /// </summary>
    Launched,
    /// <summary>
    /// Declining the UAC prompt lands here, never as an exception.
    /// </summary>
    ElevationCancelled,
    NotStarted,
    TimedOut,
}

public enum RegistryHive
{
    LocalMachine,
    CurrentUser,
}

/// <summary>
/// Runs an executable - no shell, no command line, no environment inherited from PowerShell or cmd. Elevated when
/// asked; declining the UAC prompt comes back as ElevationCancelled (the cancellable operation), never an exception.
/// </summary>
public interface IProcessRunner
{
    /// <summary>
    /// Cancelling the token ends the wait; see TimedOut for a run that never finished.
    /// </summary>
    Task<ProcessResult> RunAsync(ProcessRequest request, CancellationToken ct);
}
