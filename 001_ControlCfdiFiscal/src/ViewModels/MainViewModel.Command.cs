/*
 * Two ICommand adapters for WPF binding, one running a synchronous delegate and one awaiting a
 * task and passing any exception to an error callback. Both get re-query notices from
 * CommandManager.
 */
namespace ControlCfdiFiscal.ViewModels;

using System.Windows.Input;

public sealed class UiCommand(Action action, Func<bool> canExecute) : ICommand
{
    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }
    public bool CanExecute(object? parameter) => canExecute();
    public void Execute(object? parameter) { if (canExecute()) { action(); } }
}
public sealed class AsyncUiCommand(Func<Task> action, Func<bool> canExecute, Action<Exception> onError) : ICommand
{
    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }
    public bool CanExecute(object? parameter) => canExecute();
    /// <summary>
    /// ICommand.Execute must return void, so this is async void; the catch stops a faulted task
    /// from escaping unhandled.
    /// </summary>
    public async void Execute(object? parameter)
    {
        if (!canExecute()) { return; }
        try { await action(); } catch (Exception exception) { onError(exception); }
    }
}
