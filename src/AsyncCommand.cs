using System;
using System.Threading.Tasks;
using System.Windows.Input;
using CalraRex.Scanner.Core.Logging;

namespace CalraRex.Scanner.App;

/// <summary>
/// An uncaught exception in an async void command silently kills the app, so the ONLY acceptable path is
/// Execute -> catch -> log. This keeps async handlers out of the views.
/// </summary>
public sealed class AsyncCommand : ICommand
{
    private readonly Func<Task> _run;
    private readonly Func<bool>? _can;
    private bool _running;

    public AsyncCommand(Func<Task> run, Func<bool>? can = null)
    {
        _run = run;
        _can = can;
    }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    /// <summary>
    /// A command that is already running reports false, so a second click cannot start a parallel
    /// run while the first is awaited.
    /// </summary>
    public bool CanExecute(object? parameter) => !_running && (_can?.Invoke() ?? true);

    public async void Execute(object? parameter)
    {
        if (!CanExecute(parameter)) return;

        _running = true;
        // Asks WPF to query CanExecute again at once, so the button greys out while the task runs
        // and not only on the next input event.
        CommandManager.InvalidateRequerySuggested();
        try
        {
            await _run();
        }
        catch (Exception ex)
        {
            AppHost.Current?.Log.Write(LogLevel.Error, "ui", "error no controlado en un comando", ex);
        }
        finally
        {
            // This runs in finally, so even a failed run frees the command; otherwise the button
            // would stay disabled for good.
            _running = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
