using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using BrareDex.Core;
using BrareDex.Core.Install;
using BrareDex.Infrastructure;
using BrareDex.Services;
using BrareDex.Windows;

namespace BrareDex.ViewModels;

/// <summary>
/// The progress step for every operation (install, change, update, repair, uninstall).
/// It drives the work via the given job and shows one row per step.
/// </summary>
public sealed class ProgressViewModel : Observable
{
    private readonly DispatcherTimer longStepTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
    private readonly Func<IProgress<InstallStep>, CancellationToken, Task<FlowResult>> job;
    private readonly Action<FlowResult> finished;
    private readonly Action? back;
    private bool canGoBack;
    private CancellationTokenSource? cts;
    private StepRow? current;
    private string stage;
    private int filePercent;
    private int overallPercent;
    private bool canCancel;
    private bool canClose;
    private bool canRetry;
    private bool isIndeterminate;
    private DateTime longStepSince;
    private bool applyStarted;
    private bool showCancel = true;

    public ProgressViewModel(Texts texts, string title, string logPath,
        Func<IProgress<InstallStep>, CancellationToken, Task<FlowResult>> job, Action<FlowResult> finished,
        Action? back = null)
    {
        this.back = back;
        BackCommand = new RelayCommand(() => this.back?.Invoke(), () => CanGoBack);
        T = texts;
        Title = title;
        LogText = texts.Format("Progress_Log", logPath);
        this.job = job;
        this.finished = finished;
        stage = texts["Progress_Preparing"];

        // Cancel only signals the token; the job decides when to stop and the screen waits for its
        // OperationCanceledException.
        CancelCommand = new RelayCommand(() => cts?.Cancel(), () => CanCancel);
        CloseCommand = new RelayCommand(() => Application.Current.Shutdown(), () => CanClose);
        RetryCommand = new RelayCommand(() => RunAsync(), () => CanRetry);

        longStepTimer.Tick += (_, _) =>
            LongStepHint = T.Format("Progress_LongStep", (DateTime.UtcNow - longStepSince).ToString(@"m\:ss", System.Globalization.CultureInfo.InvariantCulture));

        // Fire and forget: the constructor cannot await, and RunAsync handles its own failures, so
        // only a failure outside its try, such as a throwing setter, would go unobserved.
        RunAsync();
    }

    public Texts T { get; }
    public string Title { get; }
    public string LogText { get; }
    public ObservableCollection<StepRow> Steps { get; } = [];

    public string Stage
    {
        get => stage;
        private set => Set(ref stage, value);
    }

    public int FilePercent
    {
        get => filePercent;
        private set => Set(ref filePercent, value);
    }

    public int OverallPercent
    {
        get => overallPercent;
        private set => Set(ref overallPercent, value);
    }

    public bool CanCancel
    {
        get => canCancel;
        private set => Set(ref canCancel, value);
    }

    public bool CanClose
    {
        get => canClose;
        private set => Set(ref canClose, value);
    }

    public bool CanRetry
    {
        get => canRetry;
        private set => Set(ref canRetry, value);
    }

    /// <summary>Hides the Cancel button for a fixed step (the summary); closing stays.</summary>
    public bool ShowCancel
    {
        get => showCancel;
        private set => Set(ref showCancel, value);
    }

    private string error = string.Empty;
    public string Error
    {
        get => error;
        private set => Set(ref error, value);
    }

    private string finishedMessage = string.Empty;
    public string FinishedMessage
    {
        get => finishedMessage;
        private set
        {
            Set(ref finishedMessage, value);
            Raise(nameof(ShowFinished));
        }
    }

    public bool ShowFinished => FinishedMessage.Length > 0;

    /// <summary>Whether the current step reports no measurable progress of its own, so an indeterminate bar shows.</summary>
    public bool IsIndeterminate
    {
        get => isIndeterminate;
        private set => Set(ref isIndeterminate, value);
    }

    private string longStepHint = string.Empty;
    public string LongStepHint
    {
        get => longStepHint;
        private set => Set(ref longStepHint, value);
    }

    public ICommand CancelCommand { get; }
    public ICommand CloseCommand { get; }
    public ICommand RetryCommand { get; }
    public ICommand BackCommand { get; }

    /// <summary>When there is a step to go back to. Back is disabled afterwards.</summary>
    public bool CanGoBack
    {
        get => canGoBack;
        private set => Set(ref canGoBack, value);
    }

    private async Task RunAsync()
    {
        CanCancel = true;
        ShowCancel = true;
        CanGoBack = back is not null;
        CanClose = false;
        CanRetry = false;
        Error = string.Empty;
        FinishedMessage = string.Empty;
        Stage = T["Progress_Preparing"];
        FilePercent = 0;
        OverallPercent = 0;
        Steps.Clear();
        current = null;
        IsIndeterminate = false;
        LongStepHint = string.Empty;
        applyStarted = false;
        longStepTimer.Stop();
        // A fresh source per run, so a cancel from an earlier run cannot stop a retry.
        cts = new CancellationTokenSource();

        var progress = new Progress<InstallStep>(OnStep);
        try
        {
            // The job runs off the UI thread, while Progress captured the dispatcher context when
            // it was created, so OnStep always runs on the UI thread.
            var result = await Task.Run(() => job(progress, cts.Token));
            CanGoBack = false;
            ShowCancel = false;
            Stage = T["Progress_Done"];
            // The caller's handler runs before the rows are closed; if it throws, the screen stops
            // at the error with closing allowed and the last row left running.
            try { finished(result); }
            catch (Exception ex) { Error = ex.Message; CanClose = true; return; }

            if (current is not null)
            {
                current.Done(T["Status_Done"]);
                current = null;
            }
            FilePercent = 100;
            OverallPercent = 100;
            CanClose = true;

            // A step that exited 1641 or 3010 asked for a restart; nothing else records one.
            FinishedMessage = result.Install is { RebootRequired: true }
                ? T["Result_RestartRequired"]
                : result.Detail ?? T["Progress_Finished"];
        }
        catch (OperationCanceledException)
        {
            CanGoBack = false;
            ShowCancel = false;
            current?.Failed(T["Status_Canceled"]);
            Stage = T["Progress_Canceled"];
            CanClose = true;
        }
        catch (Exception ex)
        {
            CanGoBack = false;
            ShowCancel = false;
            current?.Failed(ex.Message);
            Stage = T["Progress_Failed"];
            Error = Loc.Describe(ex, T);
            CanClose = true;
            // Retry is only offered for a missing network; any other failure leaves close as the
            // only way out.
            CanRetry = ex is InstallerException ie && ie.Error == InstallerError.ServerUnreachable;
        }
        finally
        {
            // The job has ended: the long-step timer and bar stop, and one requery lets Close and
            // Retry show their new state (see OnStep).
            SetLongStep(false);
            CommandManager.InvalidateRequerySuggested();
        }
    }

    private void OnStep(InstallStep s)
    {
        // Once the machine changes, cancel is refused, not only hidden: the
        // busy indicator keeps flying under a still enabled button and reads
        // as "the stop button works" without stopping anything. Back goes too,
        // so the change is not left running behind another page.
        // Phase, not label: a sidegrade reuses the install strings.
        if (s.Phase is >= InstallPhase.Applying and <= InstallPhase.RemovingData)
        {
            applyStarted = true;
            CanCancel = false;
            CanGoBack = false;
            // RelayCommand enablement is only requeried on this nudge, so without it the button
            // would stay clickable after CanCancel turns false.
            CommandManager.InvalidateRequerySuggested();
        }

        (string key, string text) = s.Phase switch
        {
            InstallPhase.Downloading => ("d:" + s.Subject, T.Format("Progress_Downloading", s.Subject)),
            InstallPhase.Extracting => ("x:" + s.Subject, T.Format("Progress_Extracting", s.Subject)),
            InstallPhase.Applying => ("apply", T["Progress_Applying"]),
            InstallPhase.Step => ("s:" + s.Subject, T.Format("Progress_Step", s.Label?.For(T.Language) ?? s.Subject)),
            InstallPhase.Finishing => ("finish", T["Progress_Finishing"]),
            InstallPhase.RollingBack => ("rollback", T["Progress_RollingBack"]),
            InstallPhase.Removing => ("remove", T["Progress_Removing"]),
            InstallPhase.RemovingData => ("removedata", T["Progress_RemovingData"]),
            InstallPhase.Done => ("done", T["Progress_Done"]),
            _ => ("prep", T["Progress_Preparing"]),
        };
        if (s.Phase == InstallPhase.Done)
        {
            // Shown by the finished event; the last row stays "in progress"
            // until then, which is the honest state on screen.
            return;
        }
        bool longStep = s.Phase == InstallPhase.Step;

        // A rollback marks the row it interrupts as failed.
        if (current is null || current.Key != key)
        {
            if (s.Phase == InstallPhase.RollingBack)
                current?.Failed(T["Status_Error"]);
            else
                current?.Done(T["Status_Done"]);
            // A key that comes back reuses its row; one row, not two.
            current = Steps.FirstOrDefault(r => r.Key == key) ?? AddRow(key, text);
        }
        Stage = text;
        SetLongStep(longStep);
        FilePercent = (int)Math.Round(s.Percent);
        // Overall only grows. The worker's arithmetic is per step, two workers
        // report different values for the same phase, and while steps run in
        // parallel a newly added (undone) one lowers the mean at this moment.
        // A rollback emits its own scale (0 to 100), which would read as the
        // whole install being undone.
        if (s.Phase != InstallPhase.RollingBack)
            OverallPercent = Math.Max(OverallPercent, (int)Math.Round(s.Overall));
    }

    private void SetLongStep(bool on)
    {
        if (current is not null)
            current.IsBusy = on;
        // Restarting the timer on every report of the same long step would reset the elapsed time
        // shown.
        if (on == IsIndeterminate)
            return;
        IsIndeterminate = on;
        if (on)
        {
            longStepSince = DateTime.UtcNow;
            LongStepHint = T.Format("Progress_LongStep", "0:00");
            longStepTimer.Start();
        }
        else
        {
            longStepTimer.Stop();
            LongStepHint = string.Empty;
        }
    }

    private StepRow AddRow(string key, string label)
    {
        var row = new StepRow(key, label) { Status = T["Status_Running"] };
        Steps.Add(row);
        return row;
    }
}
