using BrareDex.Core.Install;
using BrareDex.Core.Platform;

namespace BrareDex.Core.Update;

/// <summary>
/// The consent-then-close-and-retry half of self-update. The product's processes
/// are never force-closed: this asks them once to save and close, then waits until no process
/// of the product runs under the install — or gives up, returning false, and the caller
/// aborts untouched.
/// </summary>
public sealed class ProductCloseWaiter
{
    private readonly IRunningProcesses _running;
    private readonly ISaveAndCloseRequester _requester;
    private readonly TimeSpan _pollInterval;

    public ProductCloseWaiter(IRunningProcesses running, ISaveAndCloseRequester requester, TimeSpan pollInterval)
    {
        _running = running;
        _requester = requester;
        _pollInterval = pollInterval;
    }

    /// <summary>
    /// Waits for every product process under the layout to close: requests a save and
    /// close once, then polls; false when the caller's token fires first.
    /// </summary>
    public async Task<bool> WaitAsync(InstallLayout layout, Action<IReadOnlyList<RunningProcess>>? stillRunning, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(layout);

        // The save-and-close request goes out once only; later loop rounds just poll.
        bool asked = false;
        while (true)
        {
            // Processes are re-listed every round, so the request goes to those running at the
            // first round, and any started later are waited on without being asked.
            IReadOnlyList<RunningProcess> mine = Product(layout);
            if (mine.Count == 0)
            {
                return true;
            }

            if (!asked)
            {
                asked = true;
                foreach (RunningProcess p in mine)
                {
                    await _requester.RequestAsync(p, ct).ConfigureAwait(false);
                }
            }

            // The callback runs each round the product is still up, including the first, so the
            // caller can show which processes block.
            stillRunning?.Invoke(mine);
            try
            {
                await Task.Delay(_pollInterval, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation during the delay is reported as false, not thrown; cancellation
                // during a request still throws.
                return false;
            }
        }
    }

    /// <summary>
    /// The processes running under the install OUTSIDE the installer's own <c>bin\</c>
    /// directory, which stays.
    /// </summary>
    public IReadOnlyList<RunningProcess> Product(InstallLayout layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        // The trailing separator keeps a sibling folder whose name starts like bin's from being
        // excluded too.
        string own = layout.InstallerBinDir + Path.DirectorySeparatorChar;
        // The installer's own processes are filtered out, or the waiter would wait on itself
        // forever.
        return _running.FindUnder(layout.InstallDir).Where(p => !p.Path.StartsWith(own, StringComparison.OrdinalIgnoreCase)).ToArray();
    }
}
