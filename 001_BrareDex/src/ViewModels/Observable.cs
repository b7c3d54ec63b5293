using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BrareDex.ViewModels;

/// <summary>
/// Property change notifications (INotifyPropertyChanged) for view models.
/// </summary>
public abstract class Observable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Sets a property and notifies; returns true when the value changed.</summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Equal values raise no event, which keeps bindings from updating and looping needlessly.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }
        field = value;
        Raise(name);
        return true;
    }

    protected void Raise([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
