/*
 * Two ICommand implementations that bind controls to view-model delegates: a synchronous one with
 * an optional parameter, and an async one that can disable itself while its task runs. Both report
 * CanExecute as true when no predicate is given. Both raise CanExecuteChanged only when
 * RaiseCanExecuteChanged is called, never on their own, except that the async command raises it
 * around a non-reentrant run.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace TorrentClipper.App.ViewModels;

/// <summary>
/// Standard reusable ICommand implementation.
/// </summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<object?, bool>? _canExecute;

    /// <summary>
    /// Adapts parameterless delegates by ignoring the command parameter; a null predicate stays
    /// null, so CanExecute falls back to true.
    /// </summary>
    public RelayCommand(Action execute, Func<bool>? canExecute = null) 
        : this(_ => execute(), canExecute is null ? null : (_ => canExecute()))
    {
    }

    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter) => _execute(parameter);

    public void RaiseCanExecuteChanged()
    {
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>
/// Standard asynchronous ICommand that automatically handles disabling while executing unless reentrancy is allowed.
/// </summary>
public sealed class AsyncRelayCommand : ICommand
{
    private readonly Func<Task> _execute;
    private readonly Func<bool>? _canExecute;
    private readonly bool _allowReentry;
    private readonly Action<Exception>? _onError;
    /// <summary>
    /// True while a non-reentrant run is in flight, which makes CanExecute return false.
    /// </summary>
    private bool _running;

    public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null, bool allowReentry = false, Action<Exception>? onError = null)
    {
        _execute = execute;
        _canExecute = canExecute;
        _allowReentry = allowReentry;
        _onError = onError;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter)
    {
        if (!_allowReentry && _running)
        {
            return false;
        }

        return _canExecute?.Invoke() ?? true;
    }

    /// <summary>
    /// async void because ICommand.Execute returns void. Exceptions from the task go to onError, or
    /// are dropped when no handler was given.
    /// </summary>
    public async void Execute(object? parameter)
    {
        if (!CanExecute(parameter))
        {
            return;
        }

        if (!_allowReentry)
        {
            _running = true;
            // Raised so bound controls re-query CanExecute and disable. The finally block
            // re-enables them even when the task throws.
            RaiseCanExecuteChanged();
        }

        try
        {
            await _execute();
        }
        catch (Exception ex)
        {
            _onError?.Invoke(ex);
        }
        finally
        {
            if (!_allowReentry)
            {
                _running = false;
                RaiseCanExecuteChanged();
            }
        }
    }

    public void RaiseCanExecuteChanged()
    {
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
