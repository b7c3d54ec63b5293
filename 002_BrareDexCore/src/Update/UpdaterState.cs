using System.IO;
using System.Text.Json;
using BrareDex.Core.Contracts;
using BrareDex.Core.Install;
using BrareDex.Core.Net;
using BrareDex.Core.Planning;
using BrareDex.Core.Platform;
using BrareDex.Core.State;
using BrareDex.Core.Trust;

namespace BrareDex.Core.Update;

/// <summary>
/// The updater's own state — <c>InstallerDir\updater.json</c> — holding the two things the
/// product's install-state.json cannot: when the latest release was last checked (the 24 h
/// rate limit) and which mandatory version the user postponed. Written atomically.
/// </summary>
public sealed record UpdaterState(DateTimeOffset? LastCheckUtc, string? PostponedMandatoryVersion);

/// <summary>
/// One offer of a newer (or rolled-back) release: the verified <see cref="VerifiedRelease"/>
/// plus the delta plan against the installed state. <see cref="Rollback"/> true means the
/// signed release is a rollback to a different version.
/// </summary>
public sealed record UpdateOffer(VerifiedRelease Release, InstallPlan Plan, string CurrentVersion, bool Mandatory, bool CanPostpone, bool Rollback)
{
    /// <summary>The offered version, for display.</summary>
    public string Version => Release.Version;

    /// <summary>Bytes the plan would download.</summary>
    public long DownloadBytes => Plan.DownloadBytes;

    /// <summary>The release-notes URL for a language — "en" fallback, null when none is signed.</summary>
    public string? NotesUrl(string lang)
    {
        IReadOnlyDictionary<string, string>? notes = Release.Latest.NotesUrls;
        // The requested language wins, then "en"; a signed map holding neither yields null.
        return notes is not null && (notes.TryGetValue(lang, out string? url) || notes.TryGetValue("en", out url))
            ? url
            : null;
    }
}

/// <summary>
/// The background updater's check half. It asks <see cref="ReleaseResolver"/> for
/// the edition's verified release, compares it with the installed state, rate-limits (once
/// per <see cref="Interval"/>, remembered in <see cref="UpdaterState"/>), and plans the
/// delta. It NEVER downloads app files and NEVER prompts — promotion is the caller's job.
/// </summary>
public sealed class UpdateChecker
{
    /// <summary>At most one check per product per this interval.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromHours(24);

    private readonly ReleaseResolver _resolver;
    private readonly TimeProvider _clock;
    private readonly ILog _log;

    public UpdateChecker(ReleaseResolver resolver, TimeProvider clock, ILog log)
    {
        _resolver = resolver;
        _clock = clock;
        _log = log;
    }

    /// <summary>The state file the checker persists.</summary>
    public static string StateFile(InstallLayout layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        return Path.Combine(layout.InstallerDir, "updater.json");
    }

    /// <summary>
    /// Checks for an update. <paramref name="force"/> bypasses the 24 h rate limit — the manual
    /// "check for updates" path; the scheduled path leaves it false. An offer is returned for
    /// an upgrade OR a signed rollback; null means the product is up to date, not installed, or
    /// the check was rate-limited. Verification failures also yield null (and are logged):
    /// the updater never offers what it could not verify.
    /// </summary>
    public async Task<UpdateOffer?> CheckAsync(InstallLayout layout, bool force, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(layout);

        InstallState? state = InstallStateStore.Read(layout.StateFile);
        InstallInfo? info = InstallStateStore.ReadInfo(layout.InstallInfoFile);
        if (state is null)
        {
            _log.Info($"Updater: no install state in {layout.InstallDir} — nothing to check.");
            return null;
        }

        string edition = EditionOf(info, state);
        // The info sidecar's install id takes precedence over the one in the state file.
        string installId = info?.InstallId ?? state.InstallId;
        UpdaterState saved = ReadState(layout);
        DateTimeOffset now = _clock.GetUtcNow();

        // A pending postponed mandatory version disables the rate limit, so every run re-checks
        // it. The now >= last test means a clock set backwards below the last check also forces a
        // check.
        if (!force && saved.PostponedMandatoryVersion is null
            && saved.LastCheckUtc is { } last && now - last < Interval && now >= last)
        {
            _log.Info($"Updater: last check {last:u}, next after {last + Interval:u}.");
            return null;
        }

        VerifiedRelease? verified;
        try
        {
            verified = await _resolver.ResolveAsync(state.Product, edition, installId, state.Version, ct).ConfigureAwait(false);
        }
        catch (InstallerException e) when (e.Error is InstallerError.ServerUnreachable or InstallerError.LatestExpired)
        {
            // A transient fetch failure is NOT a check: don't burn the 24 h window, don't flag an
            // error — the next check simply retries.
            _log.Warn($"Updater: {e.Message} — retried at the next check.");
            return null;
        }
        catch (InstallerException e)
        {
            // A verification failure IS a definitive check: remembered, logged, never offered.
            _log.Error($"Updater: verification failed ({e.Error}): {e.Message} — no update offered.");
            // The window is burned here even though nothing is offered, so a bad release is not
            // re-fetched until the interval passes.
            WriteState(layout, saved with { LastCheckUtc = now });
            return null;
        }

        // The check time is recorded before any comparison, so up-to-date and 304 results also
        // start a new 24 h window.
        WriteState(layout, saved with { LastCheckUtc = now });
        if (verified is null)
        {
            return null; // the edition's own byte-identical 304 — nothing
        }

        ReleaseVersion latest = ReleaseVersion.Parse(verified.Version);
        // A rollback flag only counts when the signed version differs from the installed one;
        // re-offering the same version is never a rollback.
        bool rollback = verified.Latest.Rollback && verified.Version != state.Version;
        // An installed version that does not parse is never treated as older, so only a rollback
        // can yield an offer then.
        if (!(ReleaseVersion.TryParse(state.Version, out ReleaseVersion? current) && latest > current) && !rollback)
        {
            _log.Info($"Updater: {state.Version} is current ({edition} offers {verified.Version}).");
            return null;
        }

        bool mandatory = verified.Latest.Mandatory || verified.Manifest.Mandatory;
        // Postponing is allowed once per mandatory version: after it is recorded for 3.2.0, a
        // later 3.2.0 offer has CanPostpone false.
        bool postponable = !mandatory || saved.PostponedMandatoryVersion != verified.Version;
        InstallPlan plan = DeltaPlanner.Plan(verified.Manifest, state);
        _log.Info($"Updater: {verified.Version} offered (current {state.Version}, rollback {rollback}, mandatory {mandatory}, {plan.ToFetch.Count()} changed package(s), {plan.DownloadBytes} bytes).");
        return new UpdateOffer(verified, plan, state.Version, mandatory, postponable, rollback);
    }

    /// <summary>
    /// Records a postponed mandatory version — the caller decides; the updater never prompts.
    /// A no-op for non-mandatory offers.
    /// </summary>
    public static void RecordPostponed(InstallLayout layout, UpdateOffer offer)
    {
        ArgumentNullException.ThrowIfNull(offer);
        if (offer.Mandatory)
        {
            WriteState(layout, ReadState(layout) with { PostponedMandatoryVersion = offer.Version });
        }
    }

    /// <summary>Reads the updater state; an absent or corrupt file is the empty state.</summary>
    public static UpdaterState ReadState(InstallLayout layout)
    {
        string path = StateFile(layout);
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<UpdaterState>(File.ReadAllBytes(path), ContractJson.Options) ?? new UpdaterState(null, null)
                : new UpdaterState(null, null);
        }
        catch (JsonException)
        {
            return new UpdaterState(null, null);
        }
    }

    private static void WriteState(InstallLayout layout, UpdaterState state) =>
        InstallStateStore.WriteJsonAtomic(StateFile(layout), state);

    /// <summary>The edition fetched for a product: the info sidecar wins, then the state, then the default channel's.</summary>
    public static string EditionOf(InstallInfo? info, InstallState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        return info?.Edition ?? state.Edition ?? InstallerArgs.EditionOfChannel(info?.Channel ?? state.Channel);
    }
}
