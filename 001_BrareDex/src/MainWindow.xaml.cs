using System.Windows;
using System.Windows.Controls;

namespace BrareDex;

public partial class MainWindow : Window
{
    private bool centered;

    public MainWindow()
    {
        InitializeComponent();
        // Caps the height to the work area so a tall page cannot grow past the screen.
        MaxHeight = SystemParameters.WorkArea.Height;
        // Center only after the wizard's first page has set its real height
        // (see KeepOnScreen).
        SizeChanged += (_, e) =>
        {
            // Only height changes matter; width changes never move the window vertically.
            if (e.HeightChanged)
            {
                KeepOnScreen();
            }
        };
    }

    /// <summary>
    /// Shows a wizard page in the window's frame: shared state (the frame)
    /// lives here, in the host, not in WelcomePage / ProgressPage.
    /// </summary>
    public void NavigateTo(Page page) => MainFrame.Navigate(page);

    /// <summary>
    /// Keeps the window on screen (never below the bottom of the work area).
    /// It is centered vertically once, when the first page has set its height.
    /// </summary>
    private void KeepOnScreen()
    {
        // Skips while minimized or maximized and before any page is shown, so centering waits for
        // the first real page height.
        if (WindowState != WindowState.Normal || MainFrame.Content is null)
        {
            return;
        }

        var area = SystemParameters.WorkArea;
        if (!centered)
        {
            centered = true;
            // Math.Max keeps the top inside the work area when the window is taller than it.
            Top = area.Top + Math.Max(0, (area.Height - ActualHeight) / 2);
            return;
        }
        if (Top + ActualHeight > area.Bottom)
        {
            // Moves the window up just enough to end at the work area bottom, but never above its
            // top.
            Top = Math.Max(area.Top, area.Bottom - ActualHeight);
        }
    }
}
