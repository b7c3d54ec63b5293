namespace BrareDex.Core.State;

/// <summary>
/// What the installer believes one package is installed as, recorded in <c>installed.json</c> so a later run can tell "a
/// software update is available" from "nothing to do", tell a transient failure from a known
/// corrupt state, and ask for a repair rather than installing over a known-broken package.
/// <para>
/// The primary key is the manifest's package <c>id</c>, which the manifest contract guarantees
/// unique, so it also names the sub-object for a multi-package release. Digest and version
/// are IMMUTABLE RELEASE DATA: stored as given, compared ordinally, never normalised. Only the
/// <c>Files</c> list is installation <i>state</i> — it is what drift detection, residue detection
/// and uninstall run against (docs/InstallDir-Ownership.md, <see cref="LineOutcome"/>).
/// </para>
/// </summary>
/// <param name="Preserved">
/// The subset of <paramref name="Files"/> the payload supplied and the installer left out of the
/// retained set rather than took over — operator material under a data path
/// (docs/InstallDir-Ownership.md, § "Data paths"). Drift detection and "Files safe to delete" are
/// the same file-specific question (also there): a preserved file is the operator's, not a
/// deletable file, and its changes do not drift anything. Null on records that predate the
/// sharing regime — the absence is itself the flag, so the format does not move.
/// </param>
public sealed record InstalledPackage(
    string Id,
    string Version,
    string Sha256,
    long Size,
    string Format,
    string Target,
    string Kind,
    IReadOnlyList<string> Files,
    IReadOnlyList<string>? Preserved = null);

/// <summary>
/// A shortcut recorded when the package that asked for it is installed, so the matching
/// removal can name exactly which link is going — never a guessed one. The shortcut already
/// lives where the platform says links live ("exists where people expect links"); this is the
/// memory of it, and only of it.
/// </summary>
/// <param name="Path">Where the link was written. The uninstall removes the file behind it, never the target.</param>
/// <param name="Location">
/// Where the link is filed, as the operator sees it — "Start Menu\Programs\Ixveren Task API
/// Host" — for the results and the log. Null on a record written before the details landed:
/// the name alone is then truthful, and the next install refreshes it where it can see.
/// </param>
public sealed record InstalledShortcut(string Name, string Path, string? Location = null);
