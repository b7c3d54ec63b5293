using System.Linq;
using System.Text.Json;
using BrareDex.Core.Contracts;

namespace BrareDex.Core;

/// <summary>
/// The settings a release is built with — which product/edition it belongs to, the company name
/// and the server it talks to.
///
/// Every field is null when absent or not acceptable.
/// </summary>
public sealed record EmbeddedSettings
{
    public EmbeddedSettings(string? Product, string? Edition, string? CompanyName, string? BaseUrl)
    {
        this.Product = Product;
        this.Edition = Edition;
        this.CompanyName = CompanyName;
        this.BaseUrl = BaseUrl;
    }

    /// <summary>Null when the settings carried no usable product.</summary>
    public string? Product { get; init; }
    /// <summary>Null when the settings carried no usable edition. Never defaulted here.</summary>
    public string? Edition { get; init; }
    /// <summary>Null when the settings carried no usable company name.</summary>
    public string? CompanyName { get; init; }
    /// <summary>Null when absent or not an http(s) URL without user info.</summary>
    public string? BaseUrl { get; init; }

    public void Deconstruct(out string? Product, out string? Edition, out string? CompanyName, out string? BaseUrl)
    {
        Product = this.Product;
        Edition = this.Edition;
        CompanyName = this.CompanyName;
        BaseUrl = this.BaseUrl;
    }

    /// <summary>Garbage in, nothing out.</summary>
    public static EmbeddedSettings Parse(string? json)
    {
        Raw? raw = null;
        if (!string.IsNullOrEmpty(json))
        {
            try { raw = JsonSerializer.Deserialize<Raw>(json, ContractJson.Options); }
            catch (JsonException) { /* a torn file yields no settings */ }
        }

        // Empty input, torn JSON and a literal null all end here, giving settings with every field
        // null.
        if (raw is null) return new(null, null, null, null);

        // A product, edition or company name must name ONE folder — never a path.
        // The server must be an http(s) URL with no user info.
        return new(IsFolderName(raw.Product) ? raw.Product : null,
                   InstallerArgs.IsValidEdition(raw.Edition) ? raw.Edition : null,
                   IsFolderName(raw.CompanyName) ? raw.CompanyName : null,
                   IsServer(raw.BaseUrl) ? raw.BaseUrl : null);
    }

    /// <summary>
    /// One component that is a NAME and nothing about paths — no separators, no drive colon, no <c>..</c>,
    /// starting with a letter or digit, no trailing dot/space (Windows silently strips them).
    /// </summary>
    public static bool IsFolderName(string? name) =>
        name is { Length: >= 1 and <= 64 } &&
        !name.Contains("..") &&
        name.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '.' || c == '_' || c == ' ') &&
        char.IsAsciiLetterOrDigit(name[0]) &&
        name[^1] is not (' ' or '.');

    /// <summary>
    /// An absolute <c>https</c> or <c>http</c> URL with no <c>user:pass@</c>.
    /// </summary>
    private static bool IsServer(string? url) =>
        System.Uri.TryCreate(url, UriKind.Absolute, out var u) &&
        (u.Scheme == System.Uri.UriSchemeHttps || u.Scheme == System.Uri.UriSchemeHttp) &&
        string.IsNullOrEmpty(u.UserInfo);

    /// <summary>The settings JSON as written. All keys are optional.</summary>
    private sealed record Raw(string? Product, string? Edition, string? CompanyName, string? BaseUrl);
}
