/*
 * Implements a synchronous ICommand over a delegate and its condition. It keeps no state, so
 * callers must call RaiseCanExecuteChanged whenever the condition's inputs change.
 */
using System.Windows.Input;

namespace DeviceUtility.App.Commands;

public sealed class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool> _canExecute;

    public RelayCommand(Action execute, Func<bool> canExecute)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => _canExecute();

    public void Execute(object? parameter)
    {
        // The condition is checked again here, so an invocation that bypasses CanExecute still
        // does nothing.
        if (CanExecute(parameter))
            _execute();
    }

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
