using BrareDex.Core.Contracts;
using BrareDex.Core.State;

namespace BrareDex.Core.Install;

/// <summary>One install invocation.</summary>
/// <param name="Manifest">The server's manifest.</param>
/// <param name="Layout">Destinations + the paths/{n} substitution.</param>
/// <param name="Installed">The current state file (what's already on the box).</param>
/// <param name="InstallId">The package subfolder (GUID).</param>
/// <param name="Source">Where downloads come from — a local mirror or the download server.</param>
/// <param name="UninstallExeSource">The uninstaller shipped beside the installer, if any.</param>
/// <param name="Server">The backend base URL when the app was handed one; null when none is configured.</param>
public sealed record InstallRequest(
    ManifestV3 Manifest,
    InstallLayout Layout,
    InstallState Installed,
    string InstallId,
    IPackageSource Source,
    string? UninstallExeSource,
    string? Server = null);
