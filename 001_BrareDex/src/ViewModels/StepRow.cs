/*
 * A single row of a step list with a fixed key and label. Its status text, colour and busy flag
 * raise change notifications through Observable, so bound views update. A row starts as "…" in
 * goldenrod. Done and Failed clear the busy flag and set the text in green or orange-red.
 */
using System.Windows.Media;
using BrareDex.Core.Install;
using BrareDex.Windows;

namespace BrareDex.ViewModels;

public sealed class StepRow(string key, string label) : Observable
{
    private string status = "…";
    private Brush brush = Brushes.Goldenrod;
    private bool isBusy = false;

    public string Key { get; } = key;
    public string Label { get; } = label;

    public string Status { get => status; set => this.Set(ref status, value); }
    public Brush StatusBrush { get => brush; set => this.Set(ref brush, value); }
    public bool IsBusy { get => isBusy; set => this.Set(ref isBusy, value); }

    public void Done(string text)
    {
        IsBusy = false;
        Status = text;
        StatusBrush = Brushes.LimeGreen;
    }

    public void Failed(string text)
    {
        IsBusy = false;
        Status = text;
        StatusBrush = Brushes.OrangeRed;
    }
}
