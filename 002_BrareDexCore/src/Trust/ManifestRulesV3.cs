using System.Text.RegularExpressions;
using BrareDex.Core.Contracts;
using BrareDex.Core.Install;

namespace BrareDex.Core.Trust;

/// <summary>
/// Structural rules for the signed v3 manifest. Pure functions on loaded data — no Registry,
/// no filesystem, so the whole rule set and its exact failure codes are unit-testable.
/// </summary>
public static partial class ManifestRulesV3
{
    /// <summary>Id of the installer's own directory package (see ManifestV3).</summary>
    public const string InstallerPackageId = ".installer/bin";

    /// <summary>A schema-3 graph is short by construction; anything beyond is malformed.</summary>
    public const int MaxSteps = 32;

    /// <summary>A neverOverwrite list is a handful of paths; bounds the work per package.</summary>
    public const int MaxNeverOverwrite = 1024;

    /// <summary>A product name: a letter, then letters, digits, dots or dashes.</summary>
    [GeneratedRegex(@"^[A-Za-z][A-Za-z0-9.-]{1,63}$", RegexOptions.CultureInvariant)]
    private static partial Regex ProductPattern();

    /// <summary>An edition name: the same shape as a product name, lower-case only.</summary>
    [GeneratedRegex("^[a-z][a-z0-9.-]{1,63}$", RegexOptions.CultureInvariant)]
    private static partial Regex EditionPattern();

    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9._-]{0,63}$", RegexOptions.CultureInvariant)]
    private static partial Regex FeaturePattern();

    /// <summary>
    /// Validates a v3 manifest's structure. Does NOT check signatures or pins, and does not
    /// touch the filesystem.
    /// </summary>
    public static void Validate(ManifestV3 m)
    {
        ArgumentNullException.ThrowIfNull(m);

        if (m.Schema != ManifestV3.CurrentSchema)
            throw Invalid($"schema {m.Schema}, expected {ManifestV3.CurrentSchema}");
        if (m.Product == null || !ProductPattern().IsMatch(m.Product)) throw Invalid($"product '{m.Product}'");
        if (m.Edition == null || !EditionPattern().IsMatch(m.Edition)) throw Invalid($"edition '{m.Edition}'");
        if (!ReleaseVersion.TryParse(m.Version, out _)) throw Invalid($"version '{m.Version}'");
        if (m.MinInstallerVersion != null && !ReleaseVersion.TryParse(m.MinInstallerVersion, out _))
            throw Invalid($"minInstallerVersion '{m.MinInstallerVersion}'");
        if (string.IsNullOrWhiteSpace(m.ProductCode) || string.IsNullOrWhiteSpace(m.ProductName))
            throw Invalid("productCode / productName missing");

        Folder("publisher", m.Publisher);

        if (m.Install == null) throw Invalid("install block missing");
        Folder("install.rootFolder", m.Install.RootFolder);
        if (string.IsNullOrWhiteSpace(m.Install.DisplayName) || m.Install.DisplayName.Length > 128)
            throw Invalid($"install.displayName '{m.Install.DisplayName}'");
        if (string.IsNullOrWhiteSpace(m.Install.UninstallKey)
            || m.Install.UninstallKey.IndexOfAny(['\\', '/']) >= 0
            || m.Install.UninstallKey.Length > 128)
            throw Invalid($"install.uninstallKey '{m.Install.UninstallKey}'");

        if (m.Packages == null || m.Packages.Count == 0) throw Invalid("no packages");
        // Ids compare case-insensitively, so "Data" and "data" count as the same package and the
        // second is refused.
        var packageIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in m.Packages)
        {
            if (p == null) throw Invalid("null package");
            Blob($"package '{p.Id}'", p.Id, p.Size, p.Sha256, p.Format, p.Urls);
            // The tree check runs before the duplicate check, so a malformed id is always reported
            // as an id/target fault and never as a duplicate.
            if (!IsTreePackage(p.Id, p.Target))
                throw Invalid($"package id '{p.Id}' / target '{p.Target}'");
            if (!packageIds.Add(p.Id)) throw Invalid($"package id '{p.Id}' twice");
            // Called here only for its checks; the mapped paths are thrown away, but a bad or
            // excessive neverOverwrite list fails the whole manifest.
            NeverOverwritePaths(p);
        }

        var setupIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in m.SetupPackagesOrEmpty)
        {
            if (s == null) throw Invalid("null setup package");
            Blob($"setup package '{s.Id}'", s.Id, s.Size, s.Sha256, s.Format, s.Urls);
            // A setup id must be one segment, because a "setup:" path later finds its package by
            // its first segment alone.
            if (!IsSegment(s.Id) || !setupIds.Add(s.Id))
                throw Invalid($"setup package id '{s.Id}'");
        }

        // The count is checked before any step is examined, so an oversized list fails without
        // per-step work.
        if (m.StepsOrEmpty.Count > MaxSteps) throw Invalid($"more than {MaxSteps} steps");
        for (var i = 0; i < m.StepsOrEmpty.Count; i++)
            Step(m.StepsOrEmpty[i], $"steps[{i}]", setupIds);

        foreach (var sc in m.ShortcutsOrEmpty)
        {
            if (sc == null || string.IsNullOrWhiteSpace(sc.Name)
                || sc.Name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || sc.Name.Length > 128
                || SafeRelative(sc.Target) == null || sc.Locations == null || sc.Locations.Count == 0
                || sc.Locations.Any(l => l is not (ShortcutLocations.Desktop or ShortcutLocations.StartMenu)))
                throw Invalid($"shortcut '{sc?.Name}'");
        }
    }

    /// <summary>
    /// A manifest signed with a staging key must describe a ROOT of its own: the staging folder,
    /// its staging display name and its own uninstall key, so it cannot point an installer at a
    /// production install.
    /// </summary>
    public static void ValidateStagingNames(ManifestV3 m)
    {
        ArgumentNullException.ThrowIfNull(m);
        var i = m.Install;
        // The three checks are substring tests, so "MyStagingApp" passes the folder and display
        // checks. This method assumes Validate has already run, since Install and its names are
        // dereferenced without null checks.
        if (!i.RootFolder.Contains("Staging", StringComparison.OrdinalIgnoreCase)
            || !i.DisplayName.Contains("Staging", StringComparison.OrdinalIgnoreCase)
            || !i.UninstallKey.Contains(".staging", StringComparison.OrdinalIgnoreCase))
        {
            throw new InstallerException(InstallerError.ManifestInvalid,
                $"manifest: signed by a staging key, but its install names are not staging names "
                + $"(folder '{i.RootFolder}', display '{i.DisplayName}', uninstall key "
                + $"'{i.UninstallKey}') — refused, so it cannot touch a production install.");
        }
    }

    /// <summary>
    /// True for a package that ROOTS a tree at its target: a tree id whose target is the id
    /// itself, or a single-segment id outside the installer's directory whose target is "." or a
    /// safe path outside that directory.
    /// </summary>
    public static bool IsTreePackage(string id, string target)
    {
        // The first branch covers ".", the installer package and two-segment ids, each of which
        // must target itself exactly, compared case-sensitively.
        if (IsTreePackageId(id) && string.Equals(id, target, StringComparison.Ordinal))
            return true;
        // The second branch covers single-segment ids that target "." or a safe path; the first
        // segment of that path must not be ".installer".
        return id is not null && IsSegment(id)
            && !id.StartsWith(InstallLayout.InstallerFolderName, StringComparison.OrdinalIgnoreCase)
            && (target == "."
                || (target is not null && SafeRelative(target) is not null
                    && !string.Equals(target.Split('/', '\\')[0], InstallLayout.InstallerFolderName,
                        StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// True for an id that names a TREE: the installer's own directory package, "." (the app
    /// bundle), or an id of one or two safe segments outside the installer's directory.
    /// </summary>
    public static bool IsTreePackageId(string id)
    {
        // These two ids are accepted before SafeRelative runs; SafeRelative would reject ".", and
        // it would split the installer id into segments.
        if (id == "." || id == InstallerPackageId) return true;
        if (id is null || SafeRelative(id) is null) return false;
        // Only '/' is split here, so an id written with backslashes counts as one segment and then
        // fails IsSegment.
        var segments = id.Split('/');
        return (segments.Length == 1 || segments.Length == 2)
            && segments.All(IsSegment)
            && !string.Equals(segments[0], InstallLayout.InstallerFolderName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The tree-relative neverOverwrite paths of a tree package as full install-relative
    /// backslashed paths. Empty when absent.
    /// </summary>
    public static IReadOnlyList<string> NeverOverwritePaths(ManifestTreePackage p)
    {
        ArgumentNullException.ThrowIfNull(p);
        var nos = p.NeverOverwrite;
        if (nos is null || nos.Count == 0) return Array.Empty<string>();
        if (nos.Count > MaxNeverOverwrite)
            throw Invalid($"package {p.Id}: more than {MaxNeverOverwrite} neverOverwrite paths");
        // For example, target "data/cfg" and entry "a/b.ini" give "data\cfg\a\b.ini"; target "."
        // gives "a\b.ini".
        var prefix = p.Target is "." or "" ? string.Empty : p.Target.Replace('/', '\\');
        var result = new List<string>(nos.Count);
        foreach (var no in nos)
        {
            var safe = SafeRelative(no) ?? throw Invalid($"package {p.Id}: neverOverwrite '{no}'");
            result.Add(prefix.Length == 0 ? safe : prefix + "\\" + safe);
        }
        return result;
    }

    /// <summary>Normalizes a tree-relative path (either slash) to a safe relative path with backslashes, or null.</summary>
    public static string? SafeRelative(string? path)
    {
        // The 240-character cap applies to the whole path, on top of IsSegment's 128-character
        // limit per segment. The colon test also catches drive-relative forms such as "C:x", which
        // are not rooted.
        if (string.IsNullOrWhiteSpace(path) || path.Length > 240
            || Path.IsPathRooted(path) || path.Contains(':', StringComparison.Ordinal)) return null;
        var segments = path.Replace('\\', '/').Split('/');
        // Empty segments fail IsSegment, so leading, trailing or doubled slashes are refused, as
        // are "." and "..".
        if (!segments.All(IsSegment)) return null;
        return string.Join('\\', segments);
    }

    /// <summary>
    /// The file of a writing step, normalized: "tree:" + a safe tree path (installer-recorded), or
    /// "setup:" + a safe path whose FIRST SEGMENT is a declared setup-package id (the
    /// installer resolves it inside the verified, extracted segment). Null for anything else.
    /// </summary>
    public static (bool Tree, string Path)? StepFile(string? file)
    {
        if (file is null) return null;
        // The prefixes are case-sensitive, so "Tree:" is refused. The returned path is already
        // backslashed by SafeRelative.
        if (file.StartsWith("tree:", StringComparison.Ordinal) && SafeRelative(file[5..]) is { } tree)
            return (true, tree);
        if (file.StartsWith("setup:", StringComparison.Ordinal)
            && SafeRelative(file[6..]) is { } setup) return (false, setup);
        return null;
    }

    /// <summary>The setup-package id of a "setup:" path — its first segment (validated up front).</summary>
    public static string SetupPackageOf(string setupPath)
    {
        ArgumentNullException.ThrowIfNull(setupPath);
        // This splits on a backslash only, so it expects the normalized output of StepFile.
        var slash = setupPath.IndexOf('\\', StringComparison.Ordinal);
        return slash < 0 ? setupPath : setupPath[..slash];
    }

    private static void Step(ManifestStep s, string at, HashSet<string> setupIds)
    {
        if (s == null) throw Invalid($"{at}: null");
        if (s.RunOn is not (StepRunOn.Install or StepRunOn.Update or StepRunOn.Both))
            throw Invalid($"{at}.runOn '{s.RunOn}'");
        if (s.Force && s.SkipIfPresent)
            throw Invalid($"{at}: force and skipIfPresent exclude each other");
        switch (s.Type)
        {
            case StepTypes.Run:
                // Tree files need no declared package; a setup file's first segment must name one
                // declared in this manifest.
                if (StepFile(s.File) is not ({ } tree, var path))
                    throw Invalid($"{at}.file '{s.File}'");
                if (!tree && !setupIds.Contains(SetupPackageOf(path)))
                    throw Invalid($"{at}.file '{s.File}': no setup package holds it");
                // Null arguments or exit codes yield a null comparison, which is false, so absent
                // fields pass.
                if (s.Arguments?.Length > 2000
                    || s.SuccessExitCodes?.Count > 16)
                    throw Invalid($"{at}: arguments / successExitCodes too long");
                if (s.Detect is { } d) Detect(d, $"{at}.detect");
                break;
            case StepTypes.RegisterCom:
                if (StepFile(s.File) is not { } comFile)
                    throw Invalid($"{at}.file '{s.File}'");
                // COM registration only takes tree files, never files from setup packages.
                if (!comFile.Tree
                    || (!comFile.Path.EndsWith(".ocx", StringComparison.OrdinalIgnoreCase)
                        && !comFile.Path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)))
                    throw Invalid($"{at}.file '{s.File}': tree:<path> of an .ocx or .dll");
                // A null bits value is allowed.
                if (s.Bits is not (null or 32 or 64)) throw Invalid($"{at}.bits {s.Bits}");
                break;
            case StepTypes.WindowsFeature:
                if (s.Feature is null || !FeaturePattern().IsMatch(s.Feature))
                    throw Invalid($"{at}.feature '{s.Feature}'");
                break;
            default:
                throw Invalid($"{at}.type '{s.Type}'");
        }
    }

    private static void Detect(DetectSpecV3 d, string at)
    {
        // Any kind other than these three, including null, is refused.
        var ok = d.Kind switch
        {
            DetectKinds.InstalledApp => !string.IsNullOrWhiteSpace(d.Name)
                && (d.MinVersion is null || DetectSpec.ParseVersion(d.MinVersion) is not null),
            DetectKinds.File => !string.IsNullOrWhiteSpace(d.Path),
            DetectKinds.Registry => d.Key is not null && (d.Key.StartsWith("HKLM\\", StringComparison.OrdinalIgnoreCase)
                || d.Key.StartsWith("HKCU\\", StringComparison.OrdinalIgnoreCase)),
            _ => false,
        };
        if (!ok) throw Invalid($"{at} '{d.Kind}'");
    }

    private static void Blob(string what, string id, long size, string sha256, string format, IReadOnlyList<string> urls)
    {
        // The size must be from 1 byte to MaxPackageSize (8 GiB) inclusive. This failure uses its
        // own error code and names the id as its subject.
        if (size <= 0 || size > ManifestRules.MaxPackageSize || !UpdateVerifier.IsSha256Hex(sha256))
            throw new InstallerException(InstallerError.PackageMetadataMissing,
                $"manifest: {what} has no valid size / SHA-256 (size {size}, sha256 '{sha256}').") { Subject = id };
        if (format != "zip")
            throw Invalid($"{what}: format '{format}' (schema 3: zip only)");
        // Every URL must be absolute and use http or https; one bad entry refuses the whole list.
        if (urls == null || urls.Count == 0 || urls.Any(u => !Uri.TryCreate(u, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)))
            throw Invalid($"{what}: urls");
    }

    /// <summary>One clean path segment: nonblank, no separators / relative markers / reserved
    /// characters, no trailing dot or space, no control characters, ≤ 128 chars.</summary>
    private static bool IsSegment(string? s)
    {
        // A trailing dot or space is refused because Windows trims those from names, so "a." and
        // "a" would name the same file.
        if (s is null || s.Length == 0 || s.Length > 128 || s is "." or ".." || s.EndsWith('.') || s.EndsWith(' ')
            || s.IndexOfAny(['\\', '/', ':', '*', '?', '"', '<', '>', '|']) >= 0)
            return false;
        return !s.Any(char.IsControl);
    }

    private static void Folder(string field, string name)
    {
        if (!ManifestRules.IsValidFolderName(name))
            throw Invalid($"{field} '{name}'");
    }

    private static InstallerException Invalid(string what)
        => new InstallerException(InstallerError.ManifestInvalid, $"manifest: invalid {what}.");
}
