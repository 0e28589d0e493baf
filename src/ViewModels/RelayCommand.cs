using System;
using System.Windows.Input;

namespace Calvomex.ModManager.ViewModels;

/// <summary>
/// A command that runs a delegate with the command parameter.
/// </summary>
public class RelayCommand : ICommand
{
    private readonly Action<object> _execute;
    private readonly Func<object, bool>? _canExecute;

    /// <summary>
    /// Without <paramref name="canExecute"/> the command can always run.
    /// </summary>
    public RelayCommand(Action<object> execute, Func<object, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    /// <summary>
    /// Follows WPF's requery, so a bound control asks CanExecute again when input changes.
    /// </summary>
    public event EventHandler CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object parameter) => _canExecute is null || _canExecute(parameter);

    public void Execute(object parameter) => _execute(parameter);
}
