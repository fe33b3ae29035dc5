/*
 * Adapts plain delegates to WPF's ICommand, in a parameterless form and a typed-parameter form.
 * CanExecuteChanged fires only when RaiseCanExecuteChanged is called, so the owner must call it
 * whenever the state its predicate reads changes.
 */
using System.Windows.Input;

namespace ProformaGenerator.App.ViewModels;

public sealed class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter)
    {
        // With no predicate, the command is always enabled.
        return _canExecute?.Invoke() ?? true;
    }

    public void Execute(object? parameter)
    {
        // Checks the predicate again, so a direct call while the command is disabled does nothing.
        if (CanExecute(parameter))
        {
            _execute();
        }
    }

    public void RaiseCanExecuteChanged()
    {
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}

public sealed class RelayCommand<T> : ICommand
{
    private readonly Action<T?> _execute;
    private readonly Func<T?, bool>? _canExecute;

    public RelayCommand(Action<T?> execute, Func<T?, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter)
    {
        // A parameter that is not a T, null included, is passed as default(T); for example, an int
        // command receives 0.
        return _canExecute?.Invoke(parameter is T value ? value : default) ?? true;
    }

    public void Execute(object? parameter)
    {
        if (CanExecute(parameter))
        {
            _execute(parameter is T value ? value : default);
        }
    }

    public void RaiseCanExecuteChanged()
    {
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
