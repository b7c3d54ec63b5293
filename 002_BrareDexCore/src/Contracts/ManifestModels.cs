using System.Text.Json.Serialization;

namespace BrareDex.Core.Contracts;

/// <summary>
/// A download on the schema-v2 manifest: the selected placement's setup package, or one option
/// of an add-on (runtime / app / driver / module). Format names the archive kind - "zip"
/// (ZIP64) or "node-zip" (the runtime) today, "nodeArchive" (.tgz) once a runtime ships as one.
/// The server-driven Urls is a fallback list tried in order. Legacy manifests describe these
/// fields under "source"/"fallback" - the reader maps both spellings onto this one shape.
/// </summary>
public sealed record ManifestSetupPackage(
    string Id,
    long Size,
    string Sha256,
    string Format,
    IReadOnlyList<string> Urls);

/// <summary>
/// The parsed shape of a detect from the manifest v3 specification (kinds DetectKinds.*; unknown
/// kinds are rejected at manifest validation). The schema's detect byte caps are in DetectRules,
/// enforced at BOTH ends of the contract: ManifestReader.ParseV3 rejects a manifest whose spec is
/// over the contract maximum, and DetectProbe.SchemaString truncates defensively. Platform-free:
/// the probe's live variant holds the resolved host values, this one the declared spec.
/// </summary>
public sealed record DetectSpecV3(
    string Kind,
    string? Name = null,
    string? MinVersion = null,
    string? Path = null,
    string? Key = null,
    string? Value = null,
    string? Compare = null);

/// <summary>
/// One step of a v3 manifest placement - run, registerCom or windowsFeature. Victim-machine
/// data, so the engine re-checks every range here: the step cap, Bits (32/64), RunOn
/// (DetectSpecV3 covers the probe side; a malformed one is a manifest-invalid error, never a
/// skip), and the closed-audience-only kinds. Elevate is meaningful on "run" steps alone.
/// </summary>
public sealed record ManifestStep(
    string Type,
    string? File,
    string? Feature,
    string? Arguments,
    IReadOnlyList<int>? SuccessExitCodes,
    int? Bits,
    bool Elevate,
    bool SkipIfPresent,
    bool Force,
    string? RunOn,
    DetectSpecV3? Detect,
    LocalizedLabel? Description);

/// <summary>
/// One shortcut of a v3 manifest placement. Locations widens with every locationSchema revision
/// (ShortcutLocations.*); the names stay victim-machine data the writer's safety rails check.
/// </summary>
public sealed record ManifestShortcut(string Name, string Target, IReadOnlyList<string> Locations);
