using System.IO;
using BrareDex.Core;

namespace BrareDex.Windows;

/// <summary>
/// What this build of the program is for: read from the running exe's embedded settings (the
/// signature attribute, else the trailer), with the constants below for what they don't carry.
/// </summary>
public sealed class InstallerSettings
{
    public const string DefaultProduct = "BrareDex";
    public const string DefaultCompanyName = "Ellenex";
    /// <summary>The downloads server's stand-in on this machine; a release's settings name the real one.</summary>
    public const string DefaultBaseUrl = "http://127.0.0.1:5080/";

    public InstallerSettings()
    {
        var exe = Environment.ProcessPath ?? string.Empty;
        var settings = EmbeddedSettings.Parse(SignatureSettings.TryRead(exe) ?? SettingsTrailer.TryRead(exe));
        Product = settings.Product ?? DefaultProduct;
        Edition = settings.Edition;
        CompanyName = settings.CompanyName ?? DefaultCompanyName;
        BaseUri = new Uri(settings.BaseUrl ?? DefaultBaseUrl);
    }

    /// <summary>The folder the running exe sits in.</summary>
    public static string ExeDirectory => Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;

    public string Product { get; }
    /// <summary>Null when the build names no edition: the welcome page then offers the channels' editions.</summary>
    public string? Edition { get; }
    public string CompanyName { get; }
    /// <summary>The downloads server; an installation's own install.json may name another.</summary>
    public Uri BaseUri { get; internal set; }
    /// <summary>The product's data folder under LocalAppData, shared by all its editions.</summary>
    public IReadOnlyList<string> SharedDataFolders => [Product];
}
