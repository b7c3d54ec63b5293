/*
 * Immutable records that model a versioned product manifest: a version pointer, and a manifest
 * holding packages, shortcuts and install and update action lists whose items may carry detection
 * rules.
 */
using System.Collections.Generic;

namespace BrareDex.Core.Contracts;

public sealed record DetectRule(
    string? Registry = null,
    string? FileExists = null,
    string? Command = null);

/// <summary>
/// Nullable flags keep an unset option distinct from an explicit false.
/// </summary>
public sealed record ActionItem(
    string Type,
    string Path,
    string? Args = null,
    bool? WaitForExit = null,
    DetectRule? Detect = null,
    string? Description = null,
    bool? Elevate = null,
    bool? KillOnCancel = null,
    IReadOnlyList<int>? SuccessExitCodes = null);

public sealed record Shortcut(
    string Name,
    string Target,
    string Location = "StartMenu",
    string? Icon = null,
    string? Arguments = null);

public sealed record LatestV1(
    string LatestVersion,
    string ManifestUrl);

/// <summary>
/// Either list may be null, so readers must handle a missing sequence.
/// </summary>
public sealed record InstallActions(
    IReadOnlyList<ActionItem>? Install,
    IReadOnlyList<ActionItem>? Update);

public sealed record ManifestV1(
    string ProductId,
    string ProductName,
    string Publisher,
    string Version,
    IReadOnlyList<PackageV1> Packages,
    IReadOnlyList<Shortcut> Shortcuts,
    InstallActions Actions);
