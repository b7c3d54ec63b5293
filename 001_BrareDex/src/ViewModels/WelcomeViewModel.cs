/*
 * Builds one EditionOption per edition, choosing the editions from the arguments, else from the
 * build's settings, else the stable and beta channel editions, and then starts LoadAsync without
 * awaiting it. LoadAsync first recovers any interrupted apply and reads what is installed. It then
 * resolves each edition's release online or from a signed offline bundle, and adds one CheckItem
 * per edition, recording a failure on the option itself. The three commands decide whether they
 * can run from the Selected option's fields. Install and reinstall hand an InstallJob to the
 * startJob callback, and uninstall hands the layout to startUninstall.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using BrareDex.Core;
using BrareDex.Core.Contracts;
using BrareDex.Core.Install;
using BrareDex.Core.State;
using BrareDex.Core.Trust;
using BrareDex.Infrastructure;
using BrareDex.Services;
using BrareDex.Views;
using BrareDex.Windows;

namespace BrareDex.ViewModels;

/// <summary>
/// The first page: the product's editions with their available and installed versions, one check
/// per lookup, and install / update, clean reinstall and uninstall of the selected edition.
/// </summary>
public sealed class WelcomeViewModel : Observable
{
    private readonly InstallerServices services;
    private readonly InstallerArgs args;
    /// <summary>
    /// The bool tells whether the edition already has an install state; Install passes that, and
    /// Reinstall always passes false.
    /// </summary>
    private readonly Action<InstallJob, bool> startJob;
    /// <summary>
    /// Receives the layout to remove, whether settings and data go too, and the name to show.
    /// </summary>
    private readonly Action<InstallLayout, bool, string?> startUninstall;
    private readonly string product;
    private EditionOption? selected;

    public WelcomeViewModel(InstallerServices services, InstallerArgs args, Action<InstallJob, bool> startJob,
        Action<InstallLayout, bool, string?> startUninstall)
    {
        this.services = services;
        this.args = args;
        this.startJob = startJob;
        this.startUninstall = startUninstall;
        T = services.Texts;
        // A product given on the command line overrides the one the build carries.
        product = args.Product ?? services.Settings.Product;
        Heading = T.Format("Welcome_Heading", product);
        // With no edition in the arguments or the settings, two options appear, in order: the
        // stable channel's edition, then the beta channel's.
        string[] editions = args.Edition is not null ? [args.Edition]
            : services.Settings.Edition is not null ? [services.Settings.Edition]
            : [InstallerArgs.EditionOfChannel(Channels.Stable), InstallerArgs.EditionOfChannel(Channels.Beta)];
        foreach (var edition in editions)
        {
            var option = new EditionOption(edition, T.Format("Welcome_Edition", product, edition),
                T[edition == Core.Contracts.Editions.Main ? "Welcome_MainHint" : "Welcome_OtherHint"]);
            Editions.Add(option);
        }
        // A broken option can't be installed over; it is only offered a clean reinstall.
        InstallCommand = new RelayCommand(Install, () => Selected is { IsAvailable: true, IsBroken: false });
        // Reinstall needs a release plus either a readable install state or a broken one.
        ReinstallCommand = new RelayCommand(Reinstall, () => Selected is { IsAvailable: true } s && (s.State is not null || s.IsBroken));
        // A broken option has a Layout but no State, so it can't be uninstalled from here.
        UninstallCommand = new RelayCommand(Uninstall, () => Selected is { State: not null, Layout: not null });
        // The constructor returns before the editions are filled in; each option and check updates
        // as its lookup finishes.
        _ = LoadAsync();
    }

    public Texts T { get; }
    public string Heading { get; }
    public ObservableCollection<EditionOption> Editions { get; } = [];
    public ObservableCollection<CheckItem> Checks { get; } = [];
    public ICommand InstallCommand { get; }
    public ICommand ReinstallCommand { get; }
    public ICommand UninstallCommand { get; }

    public EditionOption? Selected
    {
        get => selected;
        set
        {
            if (selected is not null) selected.IsSelected = false;
            if (Set(ref selected, value) && value is not null) value.IsSelected = true;
            // Makes WPF query every command's CanExecute again, since the predicates read the new
            // selection.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>What is installed, then what each edition offers; the installed edition is selected first, else the main one.</summary>
    private async Task LoadAsync()
    {
        // Re-reading after recovery matters because a recovered apply can change the version and
        // state that each install reports.
        var found = InstallCatalog.Find(services.Folders, services.Settings.CompanyName, product, services.Log);
        // An interrupted apply is brought back first, as the silent update does, and the states are
        // read again after it.
        if (found.Count(f => InstallTransaction.RecoverInterrupted(f.Layout, services.Host)) > 0)
            found = InstallCatalog.Find(services.Folders, services.Settings.CompanyName, product, services.Log);
        foreach (var option in Editions)
        {
            var check = new CheckItem(T.Format("Welcome_Check", option.Title));
            Checks.Add(check);
            // Matching uses EditionOrMain, so a state that names no edition is treated as the main
            // edition.
            if (found.FirstOrDefault(f => f.State.EditionOrMain == option.Edition) is { } install)
            {
                option.State = install.State;
                option.Layout = install.Layout;
                // The id comes from the install info file first, then from the state, else the
                // option keeps the one it had.
                option.InstallId = ReadInstallId(install.Layout) ?? install.State.InstallId ?? option.InstallId;
                option.Installed = T.Format("Welcome_Installed", install.State.Version);
            }
            try
            {
                // With no offline folder the release comes from the server; otherwise only the
                // bundle in that folder counts.
                if (args.OfflineDir is null)
                {
                    // A null release becomes an InstallerException, so it is reported through the
                    // same catch as every other lookup failure.
                    var release = await services.Resolver.ResolveAsync(product, option.Edition, option.InstallId, null, CancellationToken.None)
                        ?? throw new InstallerException(InstallerError.NoRelease, $"{product}/{option.Edition}: no release.");
                    (option.Manifest, option.Latest) = (release.Manifest, release.Latest);
                }
                else
                {
                    // Reading the files and checking the signature run on the thread pool, off the
                    // calling thread.
                    option.Manifest = await Task.Run(() => ReadBundle(option.Edition));
                }
                option.Available = T.Format("Welcome_Available", option.Manifest.Version);
                // Runs only once the manifest is known, because the broken check needs the layout
                // that the manifest gives.
                MarkBroken(option);
                check.Done(true, T.Format("Welcome_CheckOk", option.Manifest.Version));
            }
            catch (InstallerException ex)
            {
                // Only InstallerException is caught here; the option keeps the failure, and its
                // check is marked failed with the described text.
                option.Failure = ex;
                services.Log.Warn($"{product}/{option.Edition}: {ex.Error} {ex.Message}");
                check.Done(false, Loc.Describe(ex, T));
            }
        }
        // Selection order is an installed edition first, then the main edition, then the first in
        // the list.
        Selected = Editions.FirstOrDefault(o => o.State is not null) ?? Editions.FirstOrDefault(o => o.IsMain) ?? Editions.FirstOrDefault();
    }

    /// <summary>The bundle's manifest, verified against the pinned keys; only for the edition it is of.</summary>
    private ManifestV3 ReadBundle(string edition)
    {
        ManifestV3 manifest;
        try
        {
            // The manifest bytes are checked against the detached signature file beside them,
            // using the pinned keys.
            manifest = new UpdateVerifier(PinnedKeys.CreateTrusted(), TimeProvider.System).VerifySignedManifestV3(
                File.ReadAllBytes(Path.Combine(args.OfflineDir!, "manifest.json")),
                File.ReadAllText(Path.Combine(args.OfflineDir!, "manifest.json.sig")));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only file access errors become OfflineBundleInvalid; anything the verifier throws
            // passes through unchanged.
            throw new InstallerException(InstallerError.OfflineBundleInvalid, $"offline bundle {args.OfflineDir}: {ex.Message}", ex);
        }
        // A bundle for another edition is reported as NoRelease. For example, a beta bundle read
        // for the stable option fails that option only.
        return manifest.Edition == edition ? manifest
            : throw new InstallerException(InstallerError.NoRelease, $"offline bundle {args.OfflineDir} holds {manifest.Edition}, not {edition}.");
    }

    /// <summary>A state file where the release would go that can't be read: only a clean reinstall is offered.</summary>
    private void MarkBroken(EditionOption option)
    {
        // Applies only where the catalog found no install and a manifest is known.
        if (option.State is not null || option.Manifest is null) return;
        var layout = InstallLayout.For(option.Manifest, services.Folders);
        // The read is only a probe and its result is dropped; any listed exception marks the
        // option broken.
        try { InstallStateStore.Read(layout.StateFile, product); }
        catch (Exception ex) when (ex is InstallerException or IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            services.Log.Warn($"{layout.StateFile}: {ex.Message} — only a clean reinstall is offered.");
            option.IsBroken = true;
            // The layout is kept so that Job and a clean reinstall target the folder holding the
            // unreadable state.
            option.Layout = layout;
            option.Installed = T["Welcome_Broken"];
        }
    }

    /// <summary>
    /// Returns null when the info file can't be read, so LoadAsync falls back to the state's id.
    /// </summary>
    private static string? ReadInstallId(InstallLayout layout)
    {
        try { return InstallStateStore.ReadInfo(layout.InstallInfoFile)?.InstallId; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { return null; }
    }

    /// <summary>
    /// A broken option passes a null state so the job does not use the unreadable one, and the
    /// arguments are copied with the product and edition filled in.
    /// </summary>
    private InstallJob Job(EditionOption option) => new(
        option.Manifest!, option.Latest?.MinInstallerVersion,
        option.Layout ?? InstallLayout.For(option.Manifest!, services.Folders),
        option.IsBroken ? null : option.State, option.InstallId,
        args.OfflineDir is null ? services.OnlineSource : new OfflinePackageSource(args.OfflineDir, services.Log),
        args with { Product = product, Edition = option.Edition });

    private void Install()
    {
        // The flag is true when the edition is installed, meaning this run updates it.
        if (Selected is { } option) startJob(Job(option), option.State is not null);
    }

    private void Reinstall()
    {
        if (Selected is not { } option) return;
        // The dialog gives null when cancelled; otherwise it tells whether settings and data are
        // removed as well.
        var removeAll = RemoveDialog.Ask(Application.Current.MainWindow, T, T.Format("App_Title", product),
            T.Format("Reinstall_Confirm", option.Manifest!.Install.DisplayName, option.State?.Version ?? string.Empty), string.Empty,
            T["Reinstall_Button"], keepHint: T["Reinstall_KeepHint"]);
        if (removeAll is not null)
            startJob(Job(option) with { CleanFirst = true, RemoveSettingsAndData = removeAll.Value }, false);
    }

    private void Uninstall()
    {
        // Requires both State and Layout, the same condition UninstallCommand checks.
        if (Selected is not { State: { } state, Layout: { } layout }) return;
        // The state's display name is preferred, and the product name is used when there is none.
        var name = state.DisplayName ?? state.ProductName;
        var removeAll = RemoveDialog.Ask(Application.Current.MainWindow, T, T.Format("App_Title", product),
            T.Format("Uninstall_Confirm", name, state.Version), string.Empty, T["Uninstall_Button"], keepHint: T["Reinstall_KeepHint"]);
        if (removeAll is not null) startUninstall(layout, removeAll.Value, name);
    }
}
