using System;
using System.Collections.Generic;
using System.Text.Json;

namespace BrareDex.Core.Contracts;

/// <summary>
/// Positional record: equality compares Id, Type, Version, Target and Source by value, so two
/// packages match only when every field, including the nested SourceV1, matches.
/// </summary>
public sealed record PackageV1(string Id, string Type, string Version, string Target, SourceV1 Source);
public sealed record SourceV1(string OfflinePath, string OnlineUrl);
public sealed record JsonWebKeySet(IReadOnlyList<PublicJwk> Keys);
public sealed record PublicJwk(string Kty, string Crv, string X, string Y, string Kid, string Use, string Alg);
/// <summary>
/// Holds timestamps as DateTimeOffset, so IssuedUtc and ExpiresUtc keep their offset; record
/// equality compares NotesUrls by reference, not by its entries.
/// </summary>
public sealed record EditionLatest(
    string Product,
    string Edition,
    string Version,
    bool Mandatory,
    string MinInstallerVersion,
    bool Rollback,
    string ManifestUrl,
    string ManifestSha256,
    long ManifestSize,
    IReadOnlyDictionary<string, string> NotesUrls,
    string InstallId,
    DateTimeOffset IssuedUtc,
    DateTimeOffset ExpiresUtc);

/// <summary>
/// The one JSON shape of every contract file and answer: web defaults (camelCase names,
/// case-insensitive read).
/// </summary>
public static class ContractJson
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    /// <summary>The same, indented, for the files a person may open.</summary>
    public static readonly JsonSerializerOptions Indented = new(JsonSerializerDefaults.Web) { WriteIndented = true };
}

/// <summary>
/// A manifest text by language (<c>{"en": "…", "it": "…"}</c>); English is the fallback.
/// </summary>
public sealed class LocalizedLabel : Dictionary<string, string>
{
    public LocalizedLabel() : base(StringComparer.OrdinalIgnoreCase)
    {
    }

    public string? En => For("en");

    /// <summary>The text in <paramref name="language"/>, else the English one; null when neither is there.</summary>
    public string? For(string? language) =>
        language is not null && TryGetValue(language, out var text) ? text : TryGetValue("en", out text) ? text : null;
}
