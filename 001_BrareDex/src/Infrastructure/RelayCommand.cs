/*
 * Adapts delegates to WPF's ICommand: Execute runs the stored action, and CanExecute asks the
 * optional predicate or returns true when there is none. CanExecuteChanged handlers are attached
 * to CommandManager.RequerySuggested, so RaiseCanExecuteChanged makes WPF re-query every command,
 * not just this one. The generic variant casts the parameter to T first.
 */
using System;
using System.Windows.Input;

namespace BrareDex.Infrastructure;

/// <summary>Routes <see cref="ICommand"/> to delegates. Re-raise with <see cref="CommandManager.InvalidateRequerySuggested"/>.</summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        // A missing action fails here at construction rather than later when the command is
        // invoked.
        this._execute = execute ?? throw new ArgumentNullException(nameof(execute));
        this._canExecute = canExecute;
    }
    
    public bool CanExecute(object? parameter) => this._canExecute?.Invoke() ?? true;
    public void Execute(object? parameter) => this._execute();
    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public void RaiseCanExecuteChanged() => CommandManager.InvalidateRequerySuggested();
}

/// <summary>Typed with a command parameter.</summary>
public sealed class RelayCommand<T> : ICommand
{
    private readonly Action<T> _execute;
    private readonly Predicate<T>? _canExecute;
    public RelayCommand(Action<T> execute, Predicate<T>? canExecute = null)
    {
        this._execute = execute ?? throw new ArgumentNullException(nameof(execute));
        this._canExecute = canExecute;
    }

    /// <summary>
    /// A null parameter becomes default(T), for example 0 for int; a non-null parameter of another
    /// type makes the cast throw InvalidCastException.
    /// </summary>
    public bool CanExecute(object? parameter) => this._canExecute?.Invoke(parameter is null ? default! : (T)parameter) ?? true;
    public void Execute(object? parameter) => this._execute(parameter is null ? default! : (T)parameter);
    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }
    public void RaiseCanExecuteChanged() => CommandManager.InvalidateRequerySuggested();
}
