namespace BrareDex.Core;

/// <summary>Every user-visible failure, named once so the Windows shell, the web page and the CLI all say the same thing.</summary>
public enum InstallerError
{
    /// <summary>
    /// One member per user-visible failure, so every front end shows the same message for it.
    /// </summary>
    SignatureInvalid,
    WrongDocumentType,
    LatestExpired,
    ClockWrong,
    LatestMismatch,
    ManifestHashMismatch,
    ManifestInvalid,
    PackageMetadataMissing,
    NoRelease,
    ServerUnreachable,
    DownloadFailed,
    ExtractionFailed,
    PrerequisiteFailed,
    ElevationCancelled,
    ActionFailed,
    ProductRunning,
    AnotherInstallRunning,
    DiskFull,
    AccessDenied,
    InstallFailed,
    NotInstalled,
    InstallerTooOld,
    OfflineBundleInvalid,
    /// <summary>
    /// Reached when the person declines; it is a state, not a failure.
    /// </summary>
    Cancelled,
    UnsafeFolder,
    /// <summary>
    /// The command line names something that is not there, such as a folder with no installation.
    /// </summary>
    BadArgument,
}
