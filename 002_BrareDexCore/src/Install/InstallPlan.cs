using BrareDex.Core.Planning;

namespace BrareDex.Core.Install;

/// <summary>One step of an engine operation, for progress and logging.</summary>
public enum InstallPhase
{
    Preparing,
    Downloading,
    Extracting,
    Applying,
    /// <summary>
    /// A single placement step, reported separately from the bulk Applying phase.
    /// </summary>
    Step,
    Finishing,
    RollingBack,
    Removing,
    RemovingData,
    Done,
}

/// <summary>Which package a download is for - the Main package, or the Setup package.</summary>
public enum PackageRole
{
    Package,
    Setup,
}

/// <summary>Why a placement step ran or was skipped.</summary>
public enum StepDecision
{
    Run,
    /// <summary>
    /// Skipped because its detect rule found the item already present.
    /// </summary>
    SkipPresent,
    SkipRunOn,
    /// <summary>
    /// Skipped during an update because the step declares no detect rule.
    /// </summary>
    SkipNoDetectOnUpdate,
}
