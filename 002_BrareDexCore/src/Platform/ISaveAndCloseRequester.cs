namespace BrareDex.Core.Platform;

/// <summary>Asks one running instance to save and close ("Save and Close"). Polite: it is a request, not a kill.</summary>
public interface ISaveAndCloseRequester
{
    /// <summary>
    /// False when the instance did not close; it is never killed here.
    /// </summary>
    Task<bool> RequestAsync(RunningProcess process, CancellationToken ct);
}
