/*
 * Runs an async delegate with a typed parameter and reports itself unavailable while a run is in
 * flight, so bound controls stay disabled until the awaited task finishes. Availability changes go
 * through WPF's CommandManager requery.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace FlashView.App.ViewModels;

public sealed class AsyncRelayCommand<T> : ICommand
{
    private readonly Func<T, Task> _execute;
    private readonly Func<T, bool>? _canExecute;
    /// <summary>
    /// True from the start of Execute until the awaited task completes or throws.
    /// </summary>
    private bool _running;

    public AsyncRelayCommand(Func<T, Task> execute, Func<T, bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter)
    {
        if (_running) return false;
        return _canExecute?.Invoke(Cast(parameter)) ?? true;
    }

    public async void Execute(object? parameter)
    {
        _running = true;
        CommandManager.InvalidateRequerySuggested();
        try
        {
            await _execute(Cast(parameter));
        }
        finally
        {
            _running = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    private static T Cast(object? parameter)
    {
        // Binding parameters arrive untyped: a T passes through, null becomes default, and
        // anything else goes through Convert.ChangeType, e.g. the string "3" becomes int 3.
        if (parameter is T typed) return typed;
        if (parameter == null) return default!;
        return (T)Convert.ChangeType(parameter, typeof(T));
    }
}
