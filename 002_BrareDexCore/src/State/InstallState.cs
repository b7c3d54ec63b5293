using System.Text.Json.Serialization;
using BrareDex.Core.Contracts;

namespace BrareDex.Core.State;

/// <summary>
/// The installation state — one <c>installs/&lt;id&gt;.json</c> per install, multi-edition,
/// recording exactly the files/shortcuts this install owns. Immutable record;
/// all readers go through this type.
/// </summary>
public sealed record InstallState
{
    /// <summary>
    /// Written into Schema on new records; IsLegacyV1 treats anything below 2 as a v1
    /// single-install file.
    /// </summary>
    public const int CurrentSchema = 3;

    /// <summary>2 = multi-edition. 1/absent = legacy main-only record.</summary>
    public int Schema { get; init; } = CurrentSchema;

    public required string Product { get; init; }            // e.g. "radiance"
    public required string ProductId { get; init; }          // e.g. "ellenex.radiance"
    public required string ProductName { get; init; }        // e.g. "Radiance"
    public string? Edition { get; init; }                    // one install = one edition
    public string? Channel { get; init; }
    public required string Version { get; init; }
    /// <summary>
    /// Paired with EditionOrMain, a record with no Edition and no InstallId reads as the main
    /// "release" install.
    /// </summary>
    public string? InstallId { get; init; }                  // null ⇒ main/single install

    public required string InstallerVersion { get; init; }
    public required string InstallDir { get; init; }
    public string? SettingsDir { get; init; }
    public string? DataDir { get; init; }

    public string? DisplayName { get; init; }                // Add/Remove Programs
    public string? UninstallKey { get; init; }
    public string? Publisher { get; init; }

    /// <summary>
    /// Defaults to empty so AllFiles and readers never see null when the JSON omits the list.
    /// </summary>
    public IReadOnlyList<InstalledPackage> Packages { get; init; } = [];  // file set lives HERE
    public IReadOnlyList<string> Prerequisites { get; init; } = [];
    public IReadOnlyList<InstalledShortcut> Shortcuts { get; init; } = [];
    /// <summary>
    /// Left nullable with no default, so absent stays distinguishable from empty.
    /// </summary>
    public IReadOnlyList<ActionItem>? Actions { get; init; }              // Panel config (stays at root)
    public IReadOnlyList<ManifestStep>? Steps { get; init; }              // re-runnable repair/custom actions

    /// <summary>Back-compat: v1 files spread at the root when <see cref="Schema"/> is 1.</summary>
    public IReadOnlyList<string> LegacyFiles { get; init; } = [];

    public DateTimeOffset? InstalledUtc { get; init; }
    public DateTimeOffset? UpdatedUtc { get; init; }

    /// <summary>True when this record was read from a v1 single-install state file.</summary>
    public bool IsLegacyV1 => Schema < 2;

    /// <summary>Edition slug, defaulting to the main "release" edition.</summary>
    [JsonIgnore]
    public string EditionOrMain => Edition ?? Editions.Main;

    /// <summary>
    /// Owned files are every package's file list followed by LegacyFiles; a v1 record keeps its
    /// files at the root, so both sources are walked. Duplicates across packages are not removed.
    /// </summary>
    public IEnumerable<string> AllFiles() =>
        Packages.SelectMany(p => p.Files).Concat(LegacyFiles);
}
