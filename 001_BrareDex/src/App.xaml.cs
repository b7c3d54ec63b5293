/*
 * Routes each start of the WPF installer by its arguments. An elevated-helper start runs the
 * helper and exits with its code. Any other start is parsed, builds one shared InstallerServices,
 * then goes to uninstall, silent update or the interactive welcome wizard. For uninstall and
 * update, a copy running inside the target folder first relaunches itself elsewhere. Every wizard
 * page is shown in one MainWindow made by Shell(), and each flow reports a FlowResult to Finished
 * or FinishedUpdate, which may end the app.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using BrareDex.Core;
using BrareDex.Core.Contracts;
using BrareDex.Core.Install;
using BrareDex.Core.Platform;
using BrareDex.Core.State;
using BrareDex.Services;
using BrareDex.ViewModels;
using BrareDex.Views;
using BrareDex.Windows;

namespace BrareDex;

public partial class App : Application
{
    /// <summary>
    /// How long a successful silent update stays visible before the app shuts itself down.
    /// </summary>
    private static readonly TimeSpan AutoCloseAfter = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Built before services because the InstallerServices constructor takes it; its Texts and
    /// Title are filled in right after services exists.
    /// </summary>
    private readonly WpfPrompts prompts = new();
    /// <summary>
    /// Stays null on the elevated-helper and bad-argument paths, which exit before it is built;
    /// that is why OnExit uses ?. here.
    /// </summary>
    private InstallerServices? services;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Hidden elevated helper path: no window, no arguments parsing.
        if (e.Args.Length != 0 && e.Args[0] == "--elevated-helper")
        {
            // Runs before argument parsing and before services exist, so the helper gets its own
            // known-folders instance and its own "installer-elevated" log; the helper's return
            // value becomes the process exit code.
            var helperFolders = new WindowsKnownFolders();
            int code = ElevatedHelper.Run(e.Args, new FileLog(helperFolders, "installer-elevated"));
            Shutdown(code);
            return;
        }

        InstallerArgs args;
        try
        {
            // Texts are not loaded yet, so a parse error is shown as the raw exception message
            // with a fixed title, and the process exits with code 2.
            args = InstallerArgs.Parse(e.Args);
        }
        catch (ArgumentException ex)
        {
            MessageBox.Show(ex.Message, "BrareDex", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(2);
            return;
        }

        // This folder only seeds the services: an update uses just an explicit folder, an
        // uninstall falls back to the folder of the running exe, and a plain install passes null.
        string? installDir = args.Mode switch
        {
            InstallerMode.Update => args.InstallDir,
            InstallerMode.Uninstall => args.InstallDir ?? InstallerSettings.ExeDirectory,
            _ => null,
        };
        services = new InstallerServices("installer", prompts, installDir);
        prompts.Texts = services.Texts;
        prompts.Title = services.Texts.Format("App_Title", services.Settings.Product);

        // Registered only once services exists, because the handler logs through it; Handled =
        // true keeps the app running after the message is shown.
        DispatcherUnhandledException += (_, ex) =>
        {
            services.Log.Error("Unhandled exception", ex.Exception);
            MessageBox.Show(ex.Exception.Message, prompts.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            ex.Handled = true;
        };

        // Unlike the value above, an update with no folder gets the computed per-user default,
        // which needs services and so can only be worked out now.
        string? installed = args.Mode switch
        {
            InstallerMode.Update => args.InstallDir ?? DefaultInstallDir(args),
            InstallerMode.Uninstall => args.InstallDir ?? InstallerSettings.ExeDirectory,
            _ => null,
        };
        // When the running exe sits inside the folder that will be changed, a copy is started
        // elsewhere with InstallDir pinned, and this one ends; the Relaunched check stops that
        // copy from relaunching again.
        if (installed is not null && !args.Relaunched && SelfRelaunch.IsInside(installed))
        {
            SelfRelaunch.Relaunch(args with { InstallDir = installed }, services.Folders, services.Log);
            Shutdown();
            return;
        }

        if (args.Mode == InstallerMode.Uninstall)
        {
            // installed was filled by the uninstall and update branches of the switch above.
            RunUninstall(installed!);
            return;
        }

        if (args.Mode == InstallerMode.Update)
        {
            ShowUpdate(args, installed!);
            return;
        }

        // One window per product: a second start hands over to the running window.
        services.Guard = SingleInstance.Acquire(services.Settings.Product, () =>
            Dispatcher.BeginInvoke(BringToFront));
        // Only the first start keeps going; a later start triggers the callback above, which
        // Dispatcher.BeginInvoke moves onto the UI thread to run BringToFront.
        if (!services.Guard.IsFirst)
        {
            services.Log.Info($"An installer window of {services.Settings.Product} is already open: " +
                              "asked it to come forward; this start ends.");
            Shutdown();
            return;
        }

        ShowWelcome(args);
    }

    /// <summary>
    /// Does nothing before Shell() has set MainWindow; a minimized window is restored before it is
    /// activated.
    /// </summary>
    private void BringToFront()
    {
        if (MainWindow is not Window window)
        {
            return;
        }
        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }
        window.Activate();
        // Topmost pulse: reliable even when an external start cannot grant focus.
        window.Topmost = true;
        window.Topmost = false;
        window.Focus();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        services?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// A missing or Main edition uses the product name alone; any other edition is capitalized and
    /// appended, e.g. product "Foo" and edition "beta" give
    /// LocalAppData\Programs\&lt;company&gt;\Foo Beta.
    /// </summary>
    private string DefaultInstallDir(InstallerArgs args)
    {
        var folders = services!.Folders;
        string company = services.Settings.CompanyName;
        string subDir = args.Edition is null or Editions.Main
            ? args.Product
            : $"{args.Product} {char.ToUpperInvariant(args.Edition[0])}{args.Edition[1..]}";
        return Path.Combine(folders.LocalAppData, "Programs", company, subDir);
    }

    /// <summary>
    /// Each call opens a new window; setting MainWindow is what lets BringToFront and
    /// OnMainWindowClose find it.
    /// </summary>
    private MainWindow Shell()
    {
        // The window lives while a wizard runs; on close the app closes for
        // real (an installation in progress is stopped by the close).
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        var window = new MainWindow { Title = services!.Texts.Format("App_Title", services!.Settings.Product) };
        MainWindow = window;
        window.Show();
        return window;
    }

    private void ShowWelcome(InstallerArgs args) => ShowWelcome(Shell(), args);

    /// <summary>
    /// Both callbacks reuse the same shell: an install or update job goes to StartJob, and an
    /// uninstall goes to StartUninstall with a back action that rebuilds this welcome page.
    /// </summary>
    private void ShowWelcome(MainWindow shell, InstallerArgs args)
    {
        var vm = new WelcomeViewModel(
            services!, args,
            (job, isUpdate) => StartJob(shell, job, isUpdate),
            (layout, removeAll, name) => StartUninstall(
                shell, layout, removeAll, name, back: () => ShowWelcome(shell, args)));
        shell.NavigateTo(new WelcomePage(vm));
    }

    private void StartUninstall(
        MainWindow shell, InstallLayout layout, bool removeAll,
        string? name, Action? back)
    {
        // A fresh InstallFlow for each run; back is null when the uninstall started from the
        // command line, since there is then no welcome page to return to.
        var flow = new InstallFlow(services!);
        var vm = new ProgressViewModel(
            services!.Texts,
            services!.Texts.Format("Progress_TitleUninstall", name),
            services!.FileLog.FilePath,
            (progress, ct) => flow.UninstallAsync(layout, removeAll, name, progress, ct),
            Finished,
            back);
        shell.NavigateTo(new ProgressPage(vm));
    }

    private void StartJob(MainWindow shell, InstallJob job, bool isUpdate)
    {
        var flow = new InstallFlow(services!);
        // CleanFirst wins over isUpdate, so a clean reinstall is titled as a reinstall even when
        // it updates.
        string titleKey = job.CleanFirst ? "Progress_TitleReinstall"
            : isUpdate ? "Progress_TitleUpdate" : "Progress_TitleInstall";
        string title = services!.Texts.Format(titleKey, job.Manifest.Install.DisplayName);
        // A draft manifest marks both the page title and the window title with the short
        // test-install label.
        if (job.Manifest.IsDraft)
        {
            title += " — " + services!.Texts["TestInstall_Short"];
            shell.Title = services!.Texts.Format("App_Title", job.Manifest.ProductName)
                + " — " + services!.Texts["TestInstall_Short"];
        }
        var vm = new ProgressViewModel(
            services!.Texts, title,
            services!.FileLog.FilePath,
            (progress, ct) => flow.RunAsync(job, progress, ct),
            Finished);
        shell.NavigateTo(new ProgressPage(vm));
    }

    /// <summary>
    /// Silent update (scheduled task): checks the same way as a manual
    /// update, but a check that finds nothing ends quietly. A finished
    /// check or update closes the window itself after a short pause.
    /// </summary>
    private void ShowUpdate(InstallerArgs args, string installDir)
    {
        // The layout comes from install.json in the existing folder, because the update starts
        // from what is installed there.
        var shell = Shell();
        var layout = InstallLayout.FromInstallDir(
            installDir, InstallStateStore.ReadInfo(Path.Combine(installDir, "install.json")));
        string product = args.Product;
        var flow = new InstallFlow(services!);
        string title = services!.Texts.Format("Progress_TitleUpdate", product);
        var vm = new ProgressViewModel(
            services!.Texts, title,
            services!.FileLog.FilePath,
            async (progress, ct) =>
            {
                // A previous run may have left a half-done swap behind
                // (machine switched off mid-update): bring it back first,
                // the way the interactive dispatch does.
                InstallTransaction.RecoverInterrupted(layout, services!.Host);
                var state = InstallStateStore.Read(layout.StateFile, product)
                    ?? throw new InstallerException(InstallerError.BadArgument,
                        $"No install state in {installDir}.");
                // Same identity as the interactive update: the installation's own ID.
                string installId = InstallStateStore.ReadInfo(layout.InstallInfoFile)?.InstallId
                    ?? state.InstallId ?? Guid.NewGuid().ToString("D");
                var target = await services!.Resolver.ResolveAsync(
                    product, args.Edition, installId, state.Version, ct);
                // A same-version target still goes ahead when it is flagged as a rollback;
                // otherwise nothing is installed.
                if (target is null || (target.Version == state.Version && !target.Latest.Rollback))
                {
                    // Nothing newer and no rollback to confirm.
                    return new FlowResult(FlowOutcome.UpToDate, state.Version);
                }
                // The new layout follows the target manifest, while the job keeps the old state
                // and the original arguments with InstallDir pinned and Relaunched cleared.
                var newLayout = InstallLayout.For(target.Manifest, services!.Folders);
                var job = new InstallJob(target.Manifest, target.Latest.MinInstallerVersion,
                    newLayout, state, installId, services!.OnlineSource,
                    args with { InstallDir = installDir, Relaunched = false }, false, false);
                return await flow.RunAsync(job, progress, ct);
            },
            FinishedUpdate);
        shell.NavigateTo(new ProgressPage(vm));
    }

    private void FinishedUpdate(FlowResult result)
    {
        Finished(result);
        // Installed (or already up to date): nobody is waiting for this window;
        // close it after a short pause so the final state can be seen.
        // Except when a reboot is pending: the window must stay open until
        // the user acknowledges the reboot instead of a silent deadline.
        if (result.Outcome == FlowOutcome.UpToDate
            || (result.Outcome == FlowOutcome.Installed && result.Install?.RebootRequired != true))
        {
            services?.Log.Info($"Update finished ({result.Outcome} {result.Version}): the window closes in {AutoCloseAfter.TotalSeconds:0} s.");
            // The delay's continuation runs on the thread pool, so Shutdown is dispatched back to
            // the UI thread.
            Task.Delay(AutoCloseAfter).ContinueWith(
                _ => Dispatcher.BeginInvoke(() => Shutdown()), TaskScheduler.Default);
        }
    }

    /// <summary>
    /// Only a Relaunched outcome acts here; every other outcome leaves the window open for the
    /// user.
    /// </summary>
    private void Finished(FlowResult result)
    {
        if (result.Outcome == FlowOutcome.Relaunched)
        {
            // The elevated copy shows a fresh window; this one can go.
            Shutdown();
            return;
        }
    }

    private void RunUninstall(string installDir)
    {
        var t = services!.Texts;
        var layout = InstallLayout.FromInstallDir(
            installDir, InstallStateStore.ReadInfo(Path.Combine(installDir, "install.json")));
        var state = InstallStateStore.Read(layout.StateFile, services!.Settings.Product);
        // The name shown falls back from the display name to the product name to the configured
        // product.
        string name = state?.DisplayName ?? state?.ProductName ?? services!.Settings.Product;

        // Without install state there is nothing to remove, so the app exits with code 1 before
        // any wizard window opens.
        if (state is null)
        {
            MessageBox.Show(t["Err_NotInstalled"], prompts.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
            return;
        }

        // The dialog is the first window: closing it must not end the app before Shell() opens.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // With no owner the dialog centers on screen and shows in the taskbar; null means cancel,
        // true removes settings and data, false keeps them.
        bool? removeAll = RemoveDialog.Ask(
            owner: null,
            t,
            prompts.Title,
            t.Format("Uninstall_Confirm", name, state.Version),
            string.Empty,
            t["Uninstall_Button"],
            keepHint: t["Reinstall_KeepHint"]);
        // A cancel must end the app explicitly, since OnExplicitShutdown keeps it alive with no
        // window open.
        if (removeAll is null)
        {
            Shutdown();
            return;
        }

        StartUninstall(Shell(), layout, removeAll.Value, name, back: null);
    }
}
