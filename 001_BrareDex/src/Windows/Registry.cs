/*
 * Three adapters reach the registry. The reader opens keys in the 64-bit view for the two hives,
 * the uninstall registry keeps this user's Apps & features entry, and the step probe lists
 * installed programs, looks up COM servers and asks DISM about Windows features. Open is shared:
 * the probe reuses it with other views. The probe scans the 64-bit and 32-bit machine views plus
 * the user's, without removing duplicates.
 */
using System.IO;
using BrareDex.Core.Platform;
using Microsoft.Win32;
using Hive = BrareDex.Core.Platform.RegistryHive;

namespace BrareDex.Windows;

/// <summary>Reads the registry's native view (64-bit on a 64-bit Windows).</summary>
public sealed class WindowsRegistryReader : IRegistryReader
{
    public bool KeyExists(Hive hive, string keyPath)
    {
        using var key = Open(hive, RegistryView.Registry64, keyPath);
        return key is not null;
    }

    public object? GetValue(Hive hive, string keyPath, string valueName)
    {
        using var key = Open(hive, RegistryView.Registry64, keyPath);
        return key?.GetValue(valueName);
    }

    internal static RegistryKey? Open(Hive hive, RegistryView view, string keyPath)
    {
        // Any hive other than LocalMachine maps to CurrentUser; the caller owns the returned key
        // and disposes it.
        using var root = RegistryKey.OpenBaseKey(hive == Hive.LocalMachine ? Microsoft.Win32.RegistryHive.LocalMachine
            : Microsoft.Win32.RegistryHive.CurrentUser, view);
        return root.OpenSubKey(keyPath);
    }
}

/// <summary>This user's entries in Apps &amp; features: <c>HKCU\…\Uninstall\&lt;key&gt;</c>.</summary>
public sealed class WindowsUninstallRegistry : IUninstallRegistry
{
    internal const string UninstallRoot = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

    public void Write(UninstallEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // CreateSubKey opens an existing key, so writing again overwrites the earlier values.
        using var key = Registry.CurrentUser.CreateSubKey(Path.Combine(UninstallRoot, entry.Key));
        key.SetValue("DisplayName", entry.DisplayName);
        key.SetValue("DisplayVersion", entry.DisplayVersion);
        key.SetValue("Publisher", entry.Publisher);
        key.SetValue("InstallLocation", entry.InstallLocation);
        key.SetValue("DisplayIcon", entry.DisplayIcon);
        key.SetValue("UninstallString", entry.UninstallString);
        // Clamped to fit a DWORD; for example 3,000,000,000 KB is stored as 2,147,483,647.
        key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, entry.EstimatedSizeKb), RegistryValueKind.DWord);
        // These two values hide the Modify and Repair choices in Apps & features.
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
    }

    public UninstallEntry? Read(string key)
    {
        using var k = Registry.CurrentUser.OpenSubKey(Path.Combine(UninstallRoot, key));
        if (k is null) return null;
        // A value that is missing or not a string reads as empty, and a non-integer size reads as
        // 0.
        string Text(string name) => k.GetValue(name) as string ?? string.Empty;
        return new UninstallEntry(key, Text("DisplayName"), Text("DisplayVersion"), Text("Publisher"), Text("InstallLocation"),
            Text("DisplayIcon"), Text("UninstallString"), k.GetValue("EstimatedSize") is int kb ? kb : 0);
    }

    /// <summary>
    /// A missing entry is not an error.
    /// </summary>
    public void Remove(string key) => Registry.CurrentUser.DeleteSubKeyTree(Path.Combine(UninstallRoot, key), throwOnMissingSubKey: false);
}

/// <summary>
/// What placement steps ask of the machine: the installed programs, COM registrations (in the view
/// of the step's bitness) and Windows features (through DISM; unknown when it can't tell).
/// </summary>
public sealed class WindowsStepProbe(ILog log) : IStepProbe
{
    public IReadOnlyList<InstalledApp> InstalledApps()
    {
        var apps = new List<InstalledApp>();
        // The same program listed in several views appears once per view.
        foreach (var (hive, view) in new[] { (Hive.LocalMachine, RegistryView.Registry64), (Hive.LocalMachine, RegistryView.Registry32), (Hive.CurrentUser, RegistryView.Default) })
        {
            using var root = WindowsRegistryReader.Open(hive, view, WindowsUninstallRegistry.UninstallRoot);
            foreach (var name in root?.GetSubKeyNames() ?? [])
            {
                using var app = root!.OpenSubKey(name);
                // Subkeys without a string DisplayName are skipped.
                if (app?.GetValue("DisplayName") is string displayName)
                    apps.Add(new InstalledApp(displayName, app.GetValue("DisplayVersion") as string ?? string.Empty));
            }
        }
        return apps;
    }

    public bool IsComRegistered(string filePath, int bits)
    {
        // Any bitness other than 64 selects the 32-bit view.
        using var classes = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.ClassesRoot,
            bits == 64 ? RegistryView.Registry64 : RegistryView.Registry32).OpenSubKey("CLSID");
        foreach (var clsid in classes?.GetSubKeyNames() ?? [])
        {
            using var server = classes!.OpenSubKey(clsid + @"\InprocServer32");
            // The registered path has its quotes stripped and its variables expanded, then is
            // compared without case to filePath exactly as given, with no path normalisation.
            if (server?.GetValue(null) is string registered
                && string.Equals(Environment.ExpandEnvironmentVariables(registered.Trim('"')), filePath, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    public bool? IsWindowsFeatureEnabled(string feature)
    {
        var dism = Path.Combine(WindowsDirectory, "System32", "dism.exe");
        try
        {
            // /English keeps the state lines in a fixed language, so the text matches below.
            using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dism,
                $"/Online /Get-FeatureInfo /FeatureName:{feature} /English")
            { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true })!;
            // Reading all the output before waiting avoids a hang on a full pipe.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // Output with neither state line, such as from an unknown feature, gives null.
            return output.Contains("State : Enabled", StringComparison.Ordinal) ? true
                : output.Contains("State : Disabled", StringComparison.Ordinal) ? false : null;
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            log.Warn($"Feature {feature}: DISM could not run ({ex.Message}) — state unknown.");
            return null;
        }
    }

    public bool Is64BitOperatingSystem => Environment.Is64BitOperatingSystem;
    public string WindowsDirectory => Environment.GetFolderPath(Environment.SpecialFolder.Windows);
}
