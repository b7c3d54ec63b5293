using BrareDex.Core.Contracts;

namespace BrareDex.Core.Planning;

/// <summary>How the installer's copy of one package compares with the remote one.</summary>
public enum PackageChange
{
    Unchanged,
    Added,
    Changed,
    /// <summary>
    /// Unchanged remotely but the local copy needs to be restored.
    /// </summary>
    Repair,
}
