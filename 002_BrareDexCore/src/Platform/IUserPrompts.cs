namespace BrareDex.Core.Platform;

/// <summary>The engine's only yes/no to the person. Answering no is Cancelled, a state, never a failure.</summary>
public interface IUserPrompts
{
    /// <summary>
    /// True asks to retry elevation; false ends as Cancelled.
    /// </summary>
    Task<bool> RetryAfterElevationCancelledAsync(string what, CancellationToken ct);
}
