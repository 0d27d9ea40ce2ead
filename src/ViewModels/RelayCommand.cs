/*
 * Adapts an action and an optional condition to WPF's ICommand. The parameter is ignored, and a
 * missing condition means always enabled. Change notification rides on
 * CommandManager.RequerySuggested, so WPF re-queries by itself.
 */
using System.Windows.Input;

namespace CaptureStudio.ViewModels;

public sealed class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;
    public void Execute(object? parameter) => _execute();
}
