/*
 * Wraps a synchronous action as an ICommand whose availability comes from an optional predicate;
 * with no predicate it can always execute.
 */
using System.Windows.Input;

namespace GameScan.App.ViewModels;

/// <summary>Synchronous command for view model UI actions.</summary>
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

    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    public void Execute(object? parameter)
    {
        if (CanExecute(parameter))
        {
            _execute();
        }
    }

    /// <summary>
    /// The predicate is not watched, so owners must call this when its inputs change for bound
    /// controls to query CanExecute again.
    /// </summary>
    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
