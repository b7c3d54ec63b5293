using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BrareDex.Core.Contracts;

public sealed record ManifestV3(
    int Schema,
    string Product,              // target product (folder/registry GUID), e.g. "ellenex_premium_fl"
    string ProductCode,          // shortcut stable id, e.g. "EllenexPremium_v3"
    string ProductName,          // hero/shortcut name, e.g. "Ellenex Premium"
    string Publisher,
    string Edition,              // "premium" | "business" | "enterprise"
    string Version,
    string MinInstallerVersion,
    bool Mandatory,
    ManifestInstall Install,
    IReadOnlyList<ManifestTreePackage> Packages,
    IReadOnlyList<ManifestSetupPackage> SetupPackages,
    IReadOnlyList<ManifestStep> Steps,
    IReadOnlyList<ManifestShortcut> Shortcuts)
{
    /// <summary>
    /// The schema version this record describes; Schema carries the value read from the manifest.
    /// </summary>
    public const int CurrentSchema = 3;

    /// <summary>
    /// Steps and Shortcuts may come back null when the JSON omits them, so callers should read
    /// these getters; each returns an empty array instead of null.
    /// </summary>
    [JsonIgnore] public IReadOnlyList<ManifestSetupPackage> SetupPackagesOrEmpty =>
        SetupPackages ?? Array.Empty<ManifestSetupPackage>();
    [JsonIgnore] public IReadOnlyList<ManifestStep> StepsOrEmpty =>
        Steps ?? Array.Empty<ManifestStep>();
    [JsonIgnore] public IReadOnlyList<ManifestShortcut> ShortcutsOrEmpty =>
        Shortcuts ?? Array.Empty<ManifestShortcut>();

    /// Anteprima non installabile: non eseguire download/estrazione su macchine altrui.
    [JsonIgnore] public bool IsDraft => Version.Contains("-draft.", StringComparison.Ordinal);
}

public sealed record ManifestInstall(
    string RootFolder,
    string DisplayName,
    string UninstallKey);

/// <summary>
/// NeverOverwrite may be null, meaning no protected paths.
/// </summary>
public sealed record ManifestTreePackage(
    string Id,
    string Target,                         // relativo alla cartella di installazione, es. "OTRSWIN"
    long Size,
    string Sha256,
    string Format,                         // "zip" | "zstd" | "msi"
    IReadOnlyList<string>? NeverOverwrite, // glob relativi alla cartella di installazione
    IReadOnlyList<string> Urls);
