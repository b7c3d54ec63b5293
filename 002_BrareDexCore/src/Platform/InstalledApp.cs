namespace BrareDex.Core.Platform;

/// <summary>An application found installed on the machine, by its display name and version.</summary>
/// <param name="DisplayName">The name the application is listed under.</param>
/// <param name="DisplayVersion">The version the application is listed with.</param>
public sealed record InstalledApp(string DisplayName, string DisplayVersion);
