/*
 * Modal uninstall confirmation, built and shown only through Ask. Ask returns the checkbox state
 * on confirm and null on cancel or close. The hint below the checkbox switches between the keep
 * hint and the remove hint as the box is ticked.
 */
using System.Windows;
using BrareDex.Windows;

namespace BrareDex.Views;

/// <summary>
/// Uninstall confirmation with the optional "also delete settings and data"
/// checkbox (unchecked = keep them). Returns null when cancelled.
/// </summary>
public partial class RemoveDialog : Window
{
    private readonly string keepHint;
    private readonly string removeHint;

    private RemoveDialog(Texts t, string title, string heading, string message, string confirm, string keepHint)
    {
        InitializeComponent();
        Title = title;
        Heading.Text = heading;
        Message.Text = message;
        RemoveAll.Content = t["Uninstall_RemoveAll"];
        Cancel.Content = t["Button_Cancel"];
        Confirm.Content = confirm;
        this.keepHint = keepHint;
        removeHint = t["Uninstall_RemoveAllHint"];
        Hint.Text = keepHint;
        Loaded += (_, _) => Cancel.Focus();
    }

    public bool RemoveSettingsAndData => RemoveAll.IsChecked == true;

    /// <summary>
    /// Returns true/false for remove-all/keep, or null when cancelled.
    /// </summary>
    public static bool? Ask(
        Window? owner, Texts t, string title, string heading, string message,
        string confirm, string keepHint)
    {
        var dlg = new RemoveDialog(t, title, heading, message, confirm, keepHint);
        // A visible owner keeps the dialog over its window; otherwise it stands alone, centered
        // and in the taskbar, so it can still be found.
        if (owner is not null && owner.IsVisible)
        {
            dlg.Owner = owner;
        }
        else
        {
            dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            dlg.ShowInTaskbar = true;
        }
        // ShowDialog is true only after OnConfirm; Cancel and closing the window both map to null.
        return dlg.ShowDialog() == true ? dlg.RemoveSettingsAndData : null;
    }

    private void OnRemoveAllChanged(object sender, RoutedEventArgs e)
        => Hint.Text = RemoveSettingsAndData ? removeHint : keepHint;

    private void OnConfirm(object sender, RoutedEventArgs e) => DialogResult = true;

    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
}
