/*
 * Binds the page to the given progress view model as its data context.
 */
using BrareDex.ViewModels;

namespace BrareDex.Views;

public partial class ProgressPage
{
    public ProgressPage(ProgressViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
    }
}
