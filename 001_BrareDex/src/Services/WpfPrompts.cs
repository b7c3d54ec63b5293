using System.Threading;
using System.Threading.Tasks;
using BrareDex.Core.Platform;
using BrareDex.Windows;
using MessageBox = System.Windows.MessageBox;
using Application = System.Windows.Application;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace BrareDex.Services;

/// <summary>
/// Asks the user through message boxes.
/// </summary>
public sealed class WpfPrompts : IUserPrompts
{
    /// <summary>The shell's text catalog; without it the prompt falls back to English.</summary>
    public Texts Texts { get; set; }

    /// <inheritdoc />
    public Task<bool> RetryAfterElevationCancelledAsync(string what, CancellationToken ct) =>
        Application.Current.Dispatcher.InvokeAsync(
                ()=>MessageBox.Show(
                        Application.Current.MainWindow,
                        this.Texts?.Format("Prompt_Elevation", what)
                            ?? "Administrator rights are needed for " + what + ". Try again?",
                        this.Title,
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning)
                    == MessageBoxResult.Yes)
            .Task;

    /// <summary>The caption of the message boxes.</summary>
    public string Title { get; set; } = "BrareDex";
}
