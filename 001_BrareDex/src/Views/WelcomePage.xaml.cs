/*
 * Binds the page to the given welcome view model as its data context.
 */
using BrareDex.ViewModels;

namespace BrareDex.Views;

public partial class WelcomePage
{
    public WelcomePage(WelcomeViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
    }
}
