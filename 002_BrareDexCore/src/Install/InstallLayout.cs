using BrareDex.Core.Contracts;
using BrareDex.Core.Platform;
using BrareDex.Core.State;

namespace BrareDex.Core.Install;

/// <summary>
/// Computes installation paths. <see cref="InstallDir"/> is <b>always under
/// LocalAppData</b>: <c>%LOCALAPPDATA%\Programs\&lt;Publisher&gt;\&lt;RootFolder&gt;</c>,
/// with the LocalAppData location taken from the known folders.
///
/// Settings and data locations come from the install info of an installed copy;
/// this record only brings the paths, not their state.
/// </summary>
public sealed record InstallLayout(string InstallDir, string SettingsDir, string DataDir)
{
    /// <summary>Installer's own folder in the root of the installed app (state, journal, bin).</summary>
    public const string InstallerFolderName = ".installer";

    /// <summary>The installer's folder inside the install directory.</summary>
    public string InstallerDir => Path.Combine(InstallDir, InstallerFolderName);

    public string StateFile => Path.Combine(InstallerDir, "state.json");
    public string JournalFile => Path.Combine(InstallerDir, "transaction.json");
    public string InstallInfoFile => Path.Combine(InstallDir, "install.json");
    public string UninstallExe => Path.Combine(InstallDir, "Uninstall.exe");
    public string InstallerBinDir => Path.Combine(InstallerDir, "bin");

    /// <summary>
    /// Settings and data stay empty for a fresh layout; they come only from install info of an
    /// installed copy.
    /// </summary>
    public static InstallLayout For(ManifestV3 manifest, IKnownFolders folders)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(folders);
        return new InstallLayout(InstallDirOf(folders, manifest.Publisher, manifest.Install.RootFolder),
            string.Empty, string.Empty);
    }

    /// <summary>The install directory for a publisher and root folder under <c>%LOCALAPPDATA%\Programs</c>.</summary>
    public static string InstallDirOf(IKnownFolders folders, string publisher, string rootFolder)
    {
        ArgumentNullException.ThrowIfNull(folders);
        // Publisher and root folder come from the manifest unchecked; an absolute root folder
        // would make Path.Combine drop the earlier parts.
        return Path.Combine(folders.LocalAppData, "Programs", publisher, rootFolder);
    }

    /// <summary>Build a layout from an <b>already installed</b> copy: path from the parameter, settings and data locations from <see cref="InstallInfo"/>.</summary>
    public static InstallLayout FromInstallDir(string installDir, InstallInfo? info) =>
        new(System.IO.Path.GetFullPath(installDir),
            info?.SettingsDir ?? string.Empty,
            info?.DataDir ?? string.Empty);

    /// <summary>
    /// Staging directory: <c>%LOCALAPPDATA%\Ellenex\Installer\staging\{product}\{edition}\{version}</c>.
    /// </summary>
    public static string StagingDir(IKnownFolders folders, string product, string edition, string version)
    {
        ArgumentNullException.ThrowIfNull(folders);
        // Each product, edition and version gets its own staging folder, so two versions never
        // share staged files.
        return Path.Combine(InstallerHome(folders), "staging", product, edition, version);
    }

    /// <summary>Ellenex own folder for installer files: <c>%LOCALAPPDATA%\Ellenex\Installer</c>.</summary>
    public static string InstallerHome(IKnownFolders folders)
    {
        ArgumentNullException.ThrowIfNull(folders);
        // Staging lives under this folder, not under the install directory.
        return Path.Combine(folders.LocalAppData, "Ellenex", "Installer");
    }
}
