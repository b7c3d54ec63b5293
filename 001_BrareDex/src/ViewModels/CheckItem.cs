/*
 * Holds one check's label, its status text and its dot colour; until Done is called, the status is
 * an ellipsis and the dot is Goldenrod.
 */
using System.Windows.Media;
using BrareDex.Infrastructure;

namespace BrareDex.ViewModels;

/// <summary>An up-front check; the dot defaults to orange until the result arrives.</summary>
public sealed class CheckItem(string label) : Observable
{
    public string Label { get; } = label;

    private string status = "…";
    public string Status
    {
        get => status;
        set => Set(ref status, value);
    }

    private Color color = Colors.Goldenrod;
    public Color StatusColor
    {
        get => color;
        set => Set(ref color, value);
    }

    public bool IsOk { get; private set; }

    /// <summary>
    /// Records the outcome, for example Done(false, "timeout") leaves IsOk false, shows "timeout"
    /// and turns the dot OrangeRed, while true turns it LimeGreen.
    /// </summary>
    public void Done(bool ok, string text)
    {
        IsOk = ok;
        Status = text;
        StatusColor = ok ? Colors.LimeGreen : Colors.OrangeRed;
    }
}
