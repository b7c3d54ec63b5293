namespace BrareDex.Core.State;

/// <summary>
/// The RESOLVED command-line install identity: the host resolves <c>--product/--edition/
/// --install-id/--channel/--settingsDir/--dataDir/--server</c> into this immutable record.
/// </summary>
public sealed record InstallInfo(
    string Product,
    string Edition,
    string InstallId,
    string? Channel = null,
    string? SettingsDir = null,
    string? DataDir = null,
    string? Server = null);
