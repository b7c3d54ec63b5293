using System.Text.Json;
using System.Text.Json.Nodes;
using BrareDex.Core.Contracts;

namespace BrareDex.Core.State;

/// <summary>`%LOCALAPPDATA%\BrareDex\installs\<product>.json`.</summary>
/// <remarks>
/// Schema 2 is written; schema-1 records from the classic installer are <see cref="JsonNode"/>-discriminated on
/// Read and up-converted. A state file that is neither is an error rather than a blank slate — we must not silently
/// report "not installed" over a file we couldn't parse.
/// </remarks>
public static class InstallStateStore
{
    /// <summary>
    /// Returns null only when no file exists; a file that parses as neither schema throws instead
    /// of reading as "not installed".
    /// </summary>
    public static InstallState? Read(string path, string? productKeyForV1 = null)
    {
        if (!File.Exists(path)) return null;
        var bytes = File.ReadAllBytes(path);

        JsonNode? root;
        try
        {
            // Trailing commas and comments are tolerated so a hand-edited record still parses
            // rather than failing the whole read.
            root = JsonNode.Parse(bytes, documentOptions: new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip,
            });
        }
        catch (JsonException ex)
        {
            throw new InstallerException(InstallerError.InstallFailed, $"state {path}: unreadable ({ex.Message}).", ex);
        }

        if (root is not JsonObject obj)
            throw new InstallerException(InstallerError.InstallFailed, $"state {path}: not an object.");

        // A missing or null "schema" falls through to the v1 path, so any record without it is
        // treated as the classic format.
        if (obj.TryGetPropertyValue("schema", out var schema) && schema is not null && schema.GetValue<int>() >= 2)
            return JsonSerializer.Deserialize<InstallState>(bytes, ContractJson.Options)
                   ?? throw new InstallerException(InstallerError.InstallFailed, $"state {path}: empty.");

        // Schema 1: the classic installer's record. Read it, surface every file it had so repair has something to work
        // with, and mark the packages "legacy" so the first updater run rewrites it as schema 2.
        var v1 = JsonSerializer.Deserialize<V1State>(bytes, ContractJson.Options);
        // The schema-1 path builds a record with Schema 1 and no Packages of its own, leaving the
        // planner to adopt it.
        return FromV1(v1, path, productKeyForV1);
    }

    /// <summary>Atomically writes `state`. The file is the whole of self-repair-state, so it must never be torn.</summary>
    public static void Write(string path, InstallState state) => WriteJsonAtomic(path, state);

    public static InstallInfo? ReadInfo(string path)
    {
        if (!File.Exists(path)) return null;
        return JsonSerializer.Deserialize<InstallInfo>(File.ReadAllBytes(path), ContractJson.Options);
    }

    public static void WriteInfo(string path, InstallInfo info) => WriteJsonAtomic(path, info);

    public static void WriteJsonAtomic<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Serialising into a sibling file and then replacing the target means a crash mid-write
        // leaves either the old or the new record.
        var tmp = path + ".tmp";
        File.WriteAllBytes(tmp, JsonSerializer.SerializeToUtf8Bytes(value, ContractJson.Indented));
        // The temp file sits in the same directory, so the move stays on one volume.
        File.Move(tmp, path, overwrite: true);
    }

    private static InstallState FromV1(V1State? v1, string path, string? productKey)
    {
        // ProductId and Version are the minimum for a v1 record; without them the bytes are
        // reported as unrecognised.
        if (v1 is null || string.IsNullOrEmpty(v1.ProductId) || string.IsNullOrEmpty(v1.Version))
            throw new InstallerException(InstallerError.InstallFailed, $"state {path}: neither v2 nor a v1 record.");
        // The install root is the one the record names, else the state file's grandparent directory.
        var installDir = v1.InstallDir ?? Path.GetDirectoryName(Path.GetDirectoryName(Path.GetFullPath(path)))!;
        // Shortcut targets are unknown in v1, so they are recorded as empty strings.
        return new InstallState
        {
            Schema         = 1,
            Product        = productKey ?? v1.ProductName ?? v1.ProductId,
            ProductId      = v1.ProductId!,
            ProductName    = v1.ProductName ?? v1.ProductId!,
            Channel        = "stable",
            Version        = v1.Version!,
            InstallId      = null,
            InstallerVersion = "1",
            InstallDir     = installDir,
            UninstallKey   = v1.ProductId!,
            LegacyFiles    = v1.Files ?? [],
            Shortcuts      = [.. (v1.Shortcuts ?? []).Select(s => new InstalledShortcut(s.Name, string.Empty, s.Location))],
        };
    }

    /// <summary>The classic installer's `%LOCALAPPDATA%\BrareDex\<product>.json`.</summary>
    private sealed record V1State(
        string? ProductId,
        string? ProductName,
        string? Version,
        string? InstallDir,
        List<string>? Files,
        List<Shortcut>? Shortcuts);
}
