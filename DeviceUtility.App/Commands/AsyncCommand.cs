/*
 * Implements an ICommand for asynchronous work that disables itself while a run is in progress.
 * Execute sets the running flag and raises CanExecuteChanged. It then awaits the delegate, and
 * clears the flag and raises the event again even if the delegate throws.
 */
using System.Windows.Input;

namespace DeviceUtility.App.Commands;

public sealed class AsyncCommand : ICommand
{
    private readonly Func<Task> _execute;
    private readonly Func<bool> _canExecute;
    private bool _isRunning;

    public AsyncCommand(Func<Task> execute)
        : this(execute, static () => true)
    {
    }

    public AsyncCommand(Func<Task> execute, Func<bool> canExecute)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    /// <summary>False while a run is still going, so a second run never starts beside it.</summary>
    public bool CanExecute(object? parameter) => !_isRunning && _canExecute();

    /// <summary>
    /// Because this is async void, an exception from the delegate is not returned to the caller. It
    /// is rethrown on the captured context after the finally block has re-enabled the command.
    /// </summary>
    public async void Execute(object? parameter)
    {
        if (!CanExecute(parameter))
            return;

        // Raising the event before the first await lets bound controls disable themselves while
        // the work runs.
        _isRunning = true;
        RaiseCanExecuteChanged();
        try
        {
            await _execute();
        }
        finally
        {
            _isRunning = false;
            RaiseCanExecuteChanged();
        }
    }

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
