using System;
using System.Windows.Input;

namespace FlashView.App.ViewModels;

public sealed class RelayCommand<T> : ICommand
{
    private readonly Action<T?> _execute;
    private readonly Func<T?, bool>? _canExecute;

    public RelayCommand(Action<T?> execute, Func<T?, bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(Cast(parameter)) ?? true;

    public void Execute(object? parameter) => _execute(Cast(parameter));

    /// <summary>
    /// As in AsyncRelayCommand: null becomes default(T), a XAML string parameter goes through
    /// Convert.ChangeType.
    /// </summary>
    private static T? Cast(object? parameter)
    {
        if (parameter is T typed) return typed;
        if (parameter == null) return default;
        return (T)Convert.ChangeType(parameter, typeof(T));
    }
}
