namespace BrareDex.Core.Contracts;

/// <summary>The payload variants a Focus placement names in the manifest (no playback variants).</summary>
public static class Editions
{
    /// <summary>
    /// Manifest edition name for the main payload; changing the string stops matching manifests
    /// already published.
    /// </summary>
    public const string Main = "release";
}

/// <summary>"windowsFeature" is accepted on CLOSED audience bundles only; PUBLIC ones reject it at read.</summary>
public static class StepTypes
{
    public const string Run = "run";
    public const string RegisterCom = "registerCom";
    /// <summary>
    /// Allowed only on CLOSED audience bundles; a PUBLIC manifest naming it is rejected when read.
    /// </summary>
    public const string WindowsFeature = "windowsFeature";
}

public static class ShortcutLocations
{
    public const string Desktop = "desktop";
    public const string StartMenu = "startMenu";
}

public static class StepRunOn
{
    public const string Install = "install";
    public const string Update = "update";
    /// <summary>
    /// A step marked Both runs for install and for update alike.
    /// </summary>
    public const string Both = "both";
}

public static class DetectKinds
{
    /// <summary>
    /// Kinds outside these three fail manifest validation rather than being skipped.
    /// </summary>
    public const string InstalledApp = "installedApp";
    public const string File = "file";
    public const string Registry = "registry";
}

/// <summary>The <c>--channel</c> vocabulary.</summary>
public static class Channels
{
    public const string Stable = "stable";
    public const string Beta = "beta";

    public static bool IsValid(string? channel) => channel is Stable or Beta;
}
