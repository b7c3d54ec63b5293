using System.Text.RegularExpressions;
using BrareDex.Core.Contracts;

namespace BrareDex.Core;

/// <summary>
/// What one launch of the installer asks it to do.
/// </summary>
public sealed partial record InstallerArgs(
    InstallerMode Mode,
    string Product,
    string Edition,
    string? InstallDir,
    string? OfflineDir,
    bool Relaunched,
    bool AllowDowngrade)
{
    /// <summary>Lowercase, bounded: <c>release</c>, <c>beta</c>, <c>experimental</c>, …</summary>
    [GeneratedRegex("^[a-z][a-z0-9.-]{1,63}$", RegexOptions.CultureInvariant)]
    private static partial Regex EditionKey();

    /// <summary>Would <c>--edition</c> accept <paramref name="edition"/>? For seams that build the argument.</summary>
    public static bool IsValidEdition(string? edition) => edition is not null && EditionKey().IsMatch(edition);

    /// <summary>Where a channel's builds go: beta stays beta, anything else is the release edition.</summary>
    public static string EditionOfChannel(string channel) => channel == Channels.Beta ? "beta"
                                                           : Editions.Main;

    /// <summary>
    /// Read the command line.
    ///
    /// Unknown options are an error, not ignored: the caller decides what to do with a launcher
    /// asking for something we do not understand.
    /// </summary>
    public static InstallerArgs Parse(IReadOnlyList<string> args)
    {
        ArgumentNullException.ThrowIfNull(args);

        // With no mode option the launch stays interactive; a later mode option overrides an
        // earlier one, so the last one on the line wins.
        var mode = InstallerMode.Interactive;
        string? product = null;
        string? edition = null;
        string? installDir = null;
        string? offlineDir = null;
        var relaunched = false;
        var allowDowngrade = false;

        for (var i = 0; i < args.Count; i++)
        {
            var a = args[i];
            // Only the option name is matched case-insensitively; the value after it is taken
            // exactly as written.
            switch (a.ToLowerInvariant())
            {
                case "--update": mode = InstallerMode.Update; break;
                case "/uninstall":
                case "--uninstall": mode = InstallerMode.Uninstall; break;

                case "--product": product = Value(args, ref i, a); break;
                case "--edition":
                    // Value throws when --edition is the last token, so IsValidEdition sees null
                    // only if the token itself was null.
                    edition = Value(args, ref i, a);
                    if (!IsValidEdition(edition)) throw new ArgumentException($"--edition must be an edition key (a-z, 0-9, ., -), not '{edition}'.", nameof(args));
                    break;
                case "--channel":
                    // The channel vocabulary — stable ships as the release edition.
                    var channel = Value(args, ref i, a);
                    if (!Channels.IsValid(channel)) throw new ArgumentException($"--channel must be stable or beta, not '{channel}'.", nameof(args));
                    // Because of ??=, --edition before or after --channel still wins, and a second
                    // --channel never replaces the edition the first one set.
                    edition ??= EditionOfChannel(channel);  // an explicit --edition wins

                    break;
                case "--install-dir": installDir = Value(args, ref i, a); break;
                case "--offline-dir": offlineDir = Value(args, ref i, a); break;

                case "--relaunched": relaunched = true; break;
                case "--allow-downgrade": allowDowngrade = true; break;

                // Accepted and ignored.
                case "--with": Value(args, ref i, a); break;

                // This also rejects a bare value with no option in front, since only the known
                // names are cases.
                default: throw new ArgumentException($"Unknown argument '{a}'.", nameof(args));
            }
        }

        // `edition` is not defaulted here.
        if (mode == InstallerMode.Update && (product is null || edition is null))
            throw new ArgumentException("--update needs --product and --edition.", nameof(args));

        // Only the update mode is checked for a product and edition, so interactive and uninstall
        // launches may carry null here despite the non-nullable types.
        return new InstallerArgs(mode, product!, edition!, installDir, offlineDir, relaunched, allowDowngrade);
    }

    /// <summary>
    /// Render these arguments back to a command line.
    ///
    /// For handing the same invocation to another process. Values that contain a space
    /// (or are empty) are quoted.
    /// </summary>
    public string ToCommandLine()
    {
        var parts = new List<string>();

        switch (Mode)
        {
            case InstallerMode.Update: parts.Add("--update"); break;
            // The uninstall mode is written in its slash form, which Parse reads the same as
            // --uninstall.
            case InstallerMode.Uninstall: parts.Add("/uninstall"); break;
        }

        Add("--product", Product);
        Add("--edition", Edition);
        Add("--install-dir", InstallDir);
        Add("--offline-dir", OfflineDir);
        if (AllowDowngrade) parts.Add("--allow-downgrade");
        // The --channel and --with options are never written back: the channel has already been
        // folded into Edition, and --with was dropped when parsed.
        if (Relaunched) parts.Add("--relaunched");

        return string.Join(' ', parts);

        // A null value leaves out both the option and its value, so parsing the line again leaves
        // that field null.
        void Add(string name, string? value)
        {
            if (value is null) return;
            parts.Add(name);
            parts.Add(Quote(value));
        }
    }

    /// <summary>
    /// Quote a value that contains a space or is empty. A trailing <c>\</c> is dropped so it
    /// cannot escape the closing quote.
    /// </summary>
    private static string Quote(string value) =>
        value.Contains(' ') || value.Length == 0 ? "\"" + value.TrimEnd('\\') + "\"" : value;

    /// <summary>
    /// Steps i past the value it returns, so the loop in Parse does not read the value again as an
    /// option.
    /// </summary>
    private static string Value(IReadOnlyList<string> args, ref int i, string name)
    {
        if (i + 1 >= args.Count) throw new ArgumentException($"{name} needs a value.", nameof(args));
        return args[++i];
    }
}
