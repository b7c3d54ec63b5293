using BrareDex.Core.Platform;

namespace BrareDex.Core.Install.Contributions;

/// <summary>
/// Decides who a shared data folder belongs to once one installation leaves: another installation
/// of the same product still uses it, so it is handed over to that one and kept.
/// </summary>
public static class SharedDataHandover
{
    /// <summary>The installation that keeps the shared folders; null when none is left and they may go.</summary>
    public static FoundInstall? Heir(IKnownFolders folders, string publisher, string product, string leavingInstallDir, ILog log) =>
        InstallCatalog.Find(folders, publisher, product, log)
            .FirstOrDefault(f => !string.Equals(Path.GetFullPath(f.Layout.InstallDir), Path.GetFullPath(leavingInstallDir),
                StringComparison.OrdinalIgnoreCase));
}
