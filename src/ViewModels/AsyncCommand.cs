/*
 * Wraps an asynchronous delegate as a WPF command that refuses to start again while a previous run
 * is still awaited. It raises CanExecuteChanged when a run begins and ends, so bound controls
 * disable and re-enable.
 */
using System.Windows.Input;

namespace ZenviVel.ViewModels;

public sealed class AsyncCommand : ICommand
{
    private readonly Func<Task> _execute;
    private readonly Func<bool>? _canExecute;
    private bool _running;

    public AsyncCommand(Func<Task> execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;
    public bool CanExecute(object? parameter) => !_running && (_canExecute?.Invoke() ?? true);
    public async void Execute(object? parameter)
    {
        // Re-checks the guard because Execute can be called directly, not only through a bound
        // control.
        if (!CanExecute(parameter)) return;
        _running = true;
        Notify();
        try { await _execute(); }
        finally { _running = false; Notify(); }
    }
    public void Notify() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
