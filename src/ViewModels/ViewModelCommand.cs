/*
 * Two commands: one always runs its action; the other blocks re-entry during an async run.
 */
using System.Windows.Input;

namespace ZenviVel.ViewModels;

public sealed class RelayCommand(Action execute) : ICommand
{
    /// <summary>
    /// Availability never changes, so subscriptions are ignored.
    /// </summary>
    public event EventHandler? CanExecuteChanged { add { } remove { } }
    public bool CanExecute(object? parameter) => true;
    public void Execute(object? parameter) => execute();
}

internal sealed class UpdateActionCommand(Func<Task> action, Func<bool> canExecute) : ICommand
{
    private bool _running;

    public event EventHandler? CanExecuteChanged;
    public bool CanExecute(object? parameter) => !_running && canExecute();

    public async void Execute(object? parameter)
    {
        if (!CanExecute(parameter)) return;
        _running = true;
        Notify();
        // The finally block re-enables the command even when the action throws.
        try { await action(); }
        finally { _running = false; Notify(); }
    }

    public void Notify() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
