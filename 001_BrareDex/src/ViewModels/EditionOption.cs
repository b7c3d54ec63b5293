using System;
using BrareDex.Core;
using BrareDex.Core.Contracts;
using BrareDex.Core.Install;
using BrareDex.Core.State;

namespace BrareDex.ViewModels;

public sealed class EditionOption(string edition, string title, string hint) : Observable
{
    private bool isSelected;
    private string available = string.Empty;
    private string installed = string.Empty;

    public string Edition { get; } = edition;
    public string Title { get; } = title;
    public string Hint { get; } = hint;

    public bool IsSelected
    {
        get => isSelected;
        set => Set(ref isSelected, value);
    }

    public string Available
    {
        get => available;
        set => Set(ref available, value);
    }

    public string Installed
    {
        get => installed;
        set => Set(ref installed, value);
    }

    // Filled once the latest result is there.
    public ManifestV3? Manifest { get; set; }
    public EditionLatest? Latest { get; set; }
    public InstallLayout? Layout { get; set; }
    public InstallState? State { get; set; }
    /// <summary>
    /// The installation's id from its install.json or state; a new one for an edition not yet
    /// installed.
    /// </summary>
    public string InstallId { get; set; } = Guid.NewGuid().ToString("D");
    public InstallerException? Failure { get; set; }

    /// <summary>Its state file cannot be read; honest handling instead of silently replacing it.</summary>
    public bool IsBroken { get; set; }

    /// <summary>
    /// An edition without a manifest is listed but cannot be picked for install.
    /// </summary>
    public bool IsAvailable => Manifest is not null;
    /// <summary>
    /// Only the edition named "release" counts as the main one; the comparison is case sensitive.
    /// </summary>
    public bool IsMain => Edition == Editions.Main;
}
