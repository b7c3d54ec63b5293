using System.Text.Json;
using BrareDex.Core.Contracts;
using BrareDex.Core.Platform;

namespace BrareDex.Core.Install;

/// <summary>
/// <c>.installer\transaction.json</c>: what one apply changes, on disk before the first file moves,
/// so <see cref="ApplyRun.Restore"/> can undo it after a crash.
/// </summary>
public sealed record ApplyJournal(
    int Schema,
    string Version,
    string? PreviousVersion,
    bool Fresh,
    string BackupDir,
    IReadOnlyList<NewFile> NewFiles,
    string UninstallKey,
    UninstallEntry? PreviousUninstallEntry,
    IReadOnlyList<string> CreatedShortcuts)
{
    public static ApplyJournal Read(string path) =>
        JsonSerializer.Deserialize<ApplyJournal>(File.ReadAllBytes(path), ContractJson.Options)
        ?? throw new InstallerException(InstallerError.InstallFailed, $"journal {path}: empty.");
}

/// <summary>A file the apply moves in: its install-relative path and where it is staged.</summary>
public sealed record NewFile(string Rel, string Staged);
