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

/// <summary>Launches a process. The boundary exists only for elevated launches.</summary>
/// <remarks>
/// Runs an executable - no shell, no command line, no environment inherited from PowerShell or cmd. Elevated when
/// asked; declining the UAC prompt comes back as ElevationCancelled (the cancellable operation), never an exception.
/// </remarks>
public interface IProcessRunner
{
    /// <summary>Launches the process and (when <see cref="ProcessRequest.WaitForExit"/>) waits for it.</summary>
    /// <remarks>
    /// Cancelling the token ends the wait; see TimedOut for a run that never finished.
    /// </remarks>
    Task<ProcessResult> RunAsync(ProcessRequest request, CancellationToken ct);
}

/// <summary>
/// Describes a single process launch. Set <see cref="Elevate"/> to request an elevated launch.
/// </summary>
/// <param name="FileName">The executable to launch.</param>
/// <param name="Arguments">Command-line arguments passed to the executable.</param>
/// <param name="WorkingDirectory">
/// Optional working directory for the child process. When <c>null</c>, the process inherits the
/// installer's working directory.
/// </param>
/// <param name="Elevate">When <c>true</c>, the process is launched elevated.</param>
/// <param name="WaitForExit">When <c>true</c>, the caller waits until the child process exits.</param>
/// <param name="Timeout">Optional wall-clock limit.</param>
public sealed record ProcessRequest(
    string FileName,
    string Arguments,
    string? WorkingDirectory,
    bool Elevate,
    bool WaitForExit,
    TimeSpan? Timeout);

/// <summary>Describes the outcome of a finished (or refused-to-start) child process.</summary>
/// <param name="Kind">Classification of the result.</param>
/// <param name="ExitCode">The process exit code; <c>0</c> unless set.</param>
/// <param name="Error">A short human-readable description of the failure or cancellation, or <c>null</c>.</param>
public sealed record ProcessResult(ProcessResultKind Kind, int ExitCode = 0, string? Error = null);
