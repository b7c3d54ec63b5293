using BrareDex.Core.State;

namespace BrareDex.Core.Install;

/// <summary>What one deployment changed; the app derives the finish-message flags from this.</summary>
/// <param name="Version">The deployed bundle version.</param>
/// <param name="PackagesFetched">Number of packages fetched.</param>
/// <param name="BytesFetched">Total bytes fetched.</param>
/// <param name="RebootRequired">Whether a reboot is needed.</param>
/// <param name="Warnings">Warnings collected during the deployment.</param>
public sealed record InstallResult(string Version, int PackagesFetched, long BytesFetched, bool RebootRequired,
    IReadOnlyList<string> Warnings);
