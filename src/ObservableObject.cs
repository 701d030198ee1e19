/*
 * Provides the change-notification base for view models and two ICommand implementations that run
 * a delegate. Set assigns a property's backing field and raises PropertyChanged with the caller's
 * property name only when the value changes. Both commands tie CanExecuteChanged to WPF's
 * CommandManager.RequerySuggested, so WPF re-queries their availability when it suggests to.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace CalraRex.Scanner.App;

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Returns false on an equal value so callers can skip work that depends on a change.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }

    protected void OnPropertyChanged(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

public sealed class RelayCommand : ICommand
{
    private readonly Action _run;
    private readonly Func<bool>? _can;

    public RelayCommand(Action run, Func<bool>? can = null)
    {
        _run = run;
        _can = can;
    }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => _can?.Invoke() ?? true;
    public void Execute(object? parameter) => _run();
}

public sealed class RelayCommand<T> : ICommand
{
    private readonly Action<T?> _run;

    public RelayCommand(Action<T?> run) => _run = run;

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => true;
    /// <summary>
    /// A parameter of another type, or null, runs the action with default(T).
    /// </summary>
    public void Execute(object? parameter) => _run(parameter is T value ? value : default);
}
