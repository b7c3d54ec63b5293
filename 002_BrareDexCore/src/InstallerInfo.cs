using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;
using BrareDex.Core.Contracts;

namespace BrareDex.Core;

/// <summary>What this build is, for the seams that must identify it — the HTTP user-agent first of all.</summary>
public static class InstallerInfo
{
    /// <summary>
    /// The informational version of this assembly, build metadata (<c>+…</c>) stripped.
    /// <c>0.0.0</c> when the assembly carries none.
    /// </summary>
    public static string Version { get; } =
        typeof(InstallerInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                                      ?.InformationalVersion.Split('+')[0] ?? "0.0.0";

    /// <summary>The user-agent sent with every request.</summary>
    public static string UserAgent => $"BrareDex/{Version}";

    /// <summary>
    /// Is this build older than a minimum installer version the server named?
    ///
    /// False on anything unparseable — a floor we cannot read is no floor — and when our own
    /// version cannot be parsed.
    /// </summary>
    public static bool IsTooOldFor(string? minInstallerVersion) =>
        minInstallerVersion is not null
        && ReleaseVersion.TryParse(minInstallerVersion, out var required)
        && ReleaseVersion.TryParse(Version, out var own)
        && own < required;

}
