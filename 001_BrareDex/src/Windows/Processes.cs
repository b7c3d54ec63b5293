using System.IO;
using System.ComponentModel;
using System.Diagnostics;
using BrareDex.Core;
using BrareDex.Core.Install;
using BrareDex.Core.Platform;

namespace BrareDex.Windows;

/// <summary>
/// Starts a file without a shell and waits for it when asked. An elevated run goes through
/// <c>BrareDex.exe --elevated-helper &lt;file&gt; &lt;arguments&gt;</c> with the runas verb; a declined
/// prompt is <see cref="ProcessResultKind.ElevationCancelled"/>.
/// </summary>
public sealed class WindowsProcessRunner(ILog log) : IProcessRunner
{
    /// <summary>ERROR_CANCELLED: the person said no to the administrator prompt.</summary>
    private const int Cancelled = 1223;

    public async Task<ProcessResult> RunAsync(ProcessRequest request, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        ProcessStartInfo start;
        if (request.Elevate)
        {
            // The runas verb needs the shell. That is why the program itself is elevated and then
            // starts the real file without a shell.
            start = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true, Verb = "runas" };
            start.ArgumentList.Add(ElevatedHelper.Switch);
            start.ArgumentList.Add(request.FileName);
            // The arguments go in as one entry, so the helper receives them whole as its third
            // argument.
            start.ArgumentList.Add(request.Arguments);
        }
        else
        {
            start = new ProcessStartInfo(request.FileName, request.Arguments) { UseShellExecute = false };
        }
        if (request.WorkingDirectory is not null) start.WorkingDirectory = request.WorkingDirectory;

        Process? process;
        try { process = Process.Start(start); }
        catch (Win32Exception ex) when (request.Elevate && ex.NativeErrorCode == Cancelled)
        {
            return new ProcessResult(ProcessResultKind.ElevationCancelled, Error: ex.Message);
        }
        catch (Win32Exception ex)
        {
            log.Warn($"{request.FileName} did not start: {ex.Message}");
            return new ProcessResult(ProcessResultKind.NotStarted, Error: ex.Message);
        }
        // Process.Start can return null when the shell starts no new process.
        if (process is null) return new ProcessResult(ProcessResultKind.NotStarted, Error: "no process");
        using (process)
        {
            // Without a wait, only the handle is disposed; the process keeps running.
            if (!request.WaitForExit) return new ProcessResult(ProcessResultKind.Launched);
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The timeout is linked with the caller's token, so either one ends the wait.
            if (request.Timeout is { } timeout) wait.CancelAfter(timeout);
            try
            {
                await process.WaitForExitAsync(wait.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                return new ProcessResult(ProcessResultKind.TimedOut, Error: $"still running after {request.Timeout}");
            }
            // For an elevated run this is the helper's exit code, which is the file's own.
            return new ProcessResult(ProcessResultKind.Exited, process.ExitCode);
        }
    }
}

/// <summary>The elevated half of <see cref="WindowsProcessRunner"/>: starts the file itself, without a shell.</summary>
public static class ElevatedHelper
{
    public const string Switch = "--elevated-helper";

    /// <summary><c>--elevated-helper &lt;file&gt; [arguments]</c>; ends with the file's exit code.</summary>
    public static int Run(string[] args, ILog log)
    {
        ArgumentNullException.ThrowIfNull(args);
        ArgumentNullException.ThrowIfNull(log);
        // Exactly two or three arguments are accepted, with the switch first; anything else ends
        // with 2.
        if (args.Length is < 2 or > 3 || args[0] != Switch)
        {
            log.Error($"Elevated helper: expected {Switch} <file> [arguments], got {args.Length} argument(s).");
            return 2;
        }
        var file = args[1];
        var arguments = args.Length == 3 ? args[2] : string.Empty;
        log.Info($"Elevated helper: running {file} {arguments}");
        try
        {
            using var process = Process.Start(new ProcessStartInfo(file, arguments)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.IsPathRooted(file) ? Path.GetDirectoryName(file)! : Environment.CurrentDirectory,
            })!;
            process.WaitForExit();
            log.Info($"Elevated helper: {file} exited with {process.ExitCode}.");
            return process.ExitCode;
        }
        catch (Win32Exception ex)
        {
            log.Error($"Elevated helper: {file} did not start.", ex);
            // The Win32 error code becomes the exit code, so the unelevated side sees why the
            // start failed.
            return ex.NativeErrorCode;
        }
    }
}

/// <summary>The processes whose image lies under a folder; one whose image can't be read is skipped.</summary>
public sealed class WindowsRunningProcesses : IRunningProcesses
{
    public IReadOnlyList<RunningProcess> FindUnder(string folder)
    {
        // The trailing separator stops "C:\App" from matching "C:\AppData\x.exe".
        var prefix = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)) + Path.DirectorySeparatorChar;
        var found = new List<RunningProcess>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    // MainModule throws for a process that has exited or can't be read; that
                    // process is skipped.
                    if (process.MainModule?.FileName is { } image && image.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        found.Add(new RunningProcess(process.Id, process.ProcessName, image));
                }
                catch (Exception e) when (e is Win32Exception or InvalidOperationException) { /* gone, or not ours to read */ }
            }
        }
        return found;
    }
}

/// <summary>Writes a .lnk through the shell's own COM object.</summary>
public sealed class WindowsShortcutWriter : IShortcutWriter
{
    public void Create(string shortcutPath, string targetPath, string? arguments, string? workingDirectory, string? iconPath)
    {
        // CreateShortcut needs the folder to exist.
        Directory.CreateDirectory(Path.GetDirectoryName(shortcutPath)!);
        var shellType = Type.GetTypeFromProgID("WScript.Shell") ?? throw new IOException("The Windows shell is not available.");
        dynamic shell = Activator.CreateInstance(shellType)!;
        try
        {
            dynamic link = shell.CreateShortcut(shortcutPath);
            link.TargetPath = targetPath;
            if (arguments is not null) link.Arguments = arguments;
            if (workingDirectory is not null) link.WorkingDirectory = workingDirectory;
            if (iconPath is not null) link.IconLocation = iconPath;
            link.Save();
        }
        finally
        {
            // The shell object is released even when Save throws.
            System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
        }
    }
}

/// <summary>One installer window per product: a later start asks the first to come forward and ends.</summary>
public sealed class SingleInstance
{
    private readonly Mutex? mutex;
    private readonly EventWaitHandle signal;
    private readonly RegisteredWaitHandle? wait;
    private bool released;

    private SingleInstance(string name, Action onSecondStart)
    {
        // Every character that isn't an ASCII letter or digit becomes '_', so "My App" gives
        // "BrareDex-My_App". Local\ scopes the names to the session.
        var id = "BrareDex-" + string.Concat(name.Select(c => char.IsAsciiLetterOrDigit(c) ? c : '_'));
        // The event exists before the mutex is checked, so a later start can always signal the
        // first.
        signal = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\" + id + "-show");
        // When the mutex already existed, this handle doesn't own it. A later start only signals
        // and drops its handle.
        var owned = new Mutex(initiallyOwned: true, @"Local\" + id, out var createdNew);
        IsFirst = createdNew;
        if (!IsFirst)
        {
            owned.Dispose();
            // The event is auto-reset: each later start wakes the first one once.
            signal.Set();
            return;
        }
        mutex = owned;
        // The callback runs on a thread-pool thread, not the UI thread.
        wait = ThreadPool.RegisterWaitForSingleObject(signal, (_, _) => onSecondStart(), null, Timeout.Infinite, executeOnlyOnce: false);
    }

    public bool IsFirst { get; }

    public static SingleInstance Acquire(string name, Action onSecondStart) => new(name, onSecondStart);

    /// <summary>Lets the next start be first; called on the thread that acquired it.</summary>
    public void Release()
    {
        if (released) return;   // a relaunch lets go before the exit does
        released = true;
        wait?.Unregister(null);
        if (mutex is not null)
        {
            // A mutex is released on the thread that owns it. ApplicationException means it isn't
            // held here.
            try { mutex.ReleaseMutex(); } catch (ApplicationException) { /* already released */ }
            mutex.Dispose();
        }
        signal.Dispose();
    }
}

/// <summary>An installer started from inside the folder it changes runs again from a copy outside it.</summary>
public static class SelfRelaunch
{
    public static bool IsInside(string folder) =>
        Environment.ProcessPath is { } exe
        && Path.GetFullPath(exe).StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)) + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase);

    /// <summary>Copies the running exe under the installer's home and starts the copy with the same arguments and --relaunched.</summary>
    public static void Relaunch(InstallerArgs args, IKnownFolders folders, ILog log)
    {
        ArgumentNullException.ThrowIfNull(args);
        var exe = Environment.ProcessPath!;
        // A new GUID folder per relaunch means File.Copy, which won't overwrite, never meets an
        // earlier copy.
        var copy = Path.Combine(InstallLayout.InstallerHome(folders), "relaunch", Guid.NewGuid().ToString("N"), Path.GetFileName(exe));
        Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
        File.Copy(exe, copy);
        var commandLine = (args with { Relaunched = true }).ToCommandLine();
        log.Info($"Running from inside {args.InstallDir}: relaunched as {copy} {commandLine}");
        Process.Start(new ProcessStartInfo(copy, commandLine) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(copy)! })?.Dispose();
    }
}
