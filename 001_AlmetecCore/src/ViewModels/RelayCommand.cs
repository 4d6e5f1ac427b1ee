/*
 * Provides ICommand implementations that run a delegate and let their owner raise
 * CanExecuteChanged explicitly through IRaisableCommand. Each captures the SynchronizationContext
 * that is current at construction. When RaiseCanExecuteChanged is called under a different
 * context, the event is posted to the captured one instead of being raised inline, so handlers run
 * where the command was created. AsyncRelayCommand also tracks whether its task is running and,
 * unless concurrency is allowed, reports itself unavailable until the task finishes.
 */
namespace Almetec.Core.ViewModels;

/// <summary>
/// Command that runs a synchronous action. Use for navigation or other non-async actions.
/// </summary>
public class RelayCommand(Action execute, Func<bool>? canExecute = null) : IRaisableCommand
{
    private readonly Action _execute = execute ?? throw new ArgumentNullException(nameof(execute));
    private readonly Func<bool>? _canExecute = canExecute;
    /// <summary>
    /// This is null when the command is built with no current context. In that case events are
    /// always raised inline on the caller's thread.
    /// </summary>
    private readonly SynchronizationContext? _synchronizationContext = SynchronizationContext.Current;

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;
    public void Execute(object? parameter) => _execute();

    public void RaiseCanExecuteChanged()
    {
        // Post returns before the handlers run, so callers cannot assume the event has fired when
        // this method returns.
        if (_synchronizationContext != null && _synchronizationContext != SynchronizationContext.Current)
        {
            _synchronizationContext.Post(_ => CanExecuteChanged?.Invoke(this, EventArgs.Empty), null);
            return;
        }
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>
/// Command that runs a synchronous action with a parameter of a specific type.
/// </summary>
public class RelayCommand<T>(Action<T> execute, Func<T, bool>? canExecute = null) : IRaisableCommand
{
    private readonly Action<T> _execute = execute ?? throw new ArgumentNullException(nameof(execute));
    private readonly Func<T, bool>? _canExecute = canExecute;
    private readonly SynchronizationContext? _synchronizationContext = SynchronizationContext.Current;

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// The parameter is cast to T. A null parameter with a value-type T makes the unboxing cast
    /// throw.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke((T)parameter!) ?? true;
    public void Execute(object? parameter) => _execute((T)parameter!);

    public void RaiseCanExecuteChanged()
    {
        if (_synchronizationContext != null && _synchronizationContext != SynchronizationContext.Current)
        {
            _synchronizationContext.Post(_ => CanExecuteChanged?.Invoke(this, EventArgs.Empty), null);
            return;
        }
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>
/// Command that supports async/await. Use for AI calls, file I/O, or other async operations.
/// </summary>
public class AsyncRelayCommand(
    Func<Task> execute,
    Func<bool>? canExecute = null,
    bool allowConcurrent = false) : IRaisableCommand
{
    private readonly Func<Task> _execute = execute ?? throw new ArgumentNullException(nameof(execute));
    private readonly Func<bool>? _canExecute = canExecute;
    private readonly bool _allowConcurrent = allowConcurrent;
    private readonly SynchronizationContext? _synchronizationContext = SynchronizationContext.Current;

    private bool _isExecuting;

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// The setter raises CanExecuteChanged only on a real change, so bound controls disable when a
    /// run starts and re-enable when it ends.
    /// </summary>
    public bool IsExecuting
    {
        get => _isExecuting;
        private set
        {
            if (_isExecuting == value) return;
            _isExecuting = value;
            RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// While a non-concurrent command is running this is false and the predicate is not called.
    /// Otherwise the predicate decides, and a missing predicate means true.
    /// </summary>
    public bool CanExecute(object? parameter) =>
        _allowConcurrent || !IsExecuting
            ? _canExecute?.Invoke() ?? true
            : false;

    public async void Execute(object? parameter)
    {
        // CanExecute is checked again because Execute can be called directly. That check stops a
        // second run of a non-concurrent command.
        if (!CanExecute(parameter)) return;
        if (!_allowConcurrent) IsExecuting = true;
        try
        {
            // Exceptions other than cancellation leave this async void method after the finally
            // block runs.
            await _execute();
        }
        catch (OperationCanceledException)
        {
            // Cancellation is treated as normal completion.
        }
        finally
        {
            // The reset in finally re-enables the command after success, failure or cancellation
            // alike.
            if (!_allowConcurrent) IsExecuting = false;
        }
    }

    public void RaiseCanExecuteChanged()
    {
        if (_synchronizationContext != null && _synchronizationContext != SynchronizationContext.Current)
        {
            _synchronizationContext.Post(_ => CanExecuteChanged?.Invoke(this, EventArgs.Empty), null);
            return;
        }
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
