/*
 * Turns failures of asynchronous work into error reports shown to the user. ObserveTask keeps one
 * TaskObserver per owner key. Each observer awaits the latest task handed to it and sends any
 * exception back through ShowErrorAsync, which waits on the view synchronizer and then calls the
 * derived class's CoreShowErrorAsync or CoreShowErrorsAsync. The observer list is shared state
 * guarded by locking on the list itself. Observers whose owner has been collected are removed on
 * the next ObserveTask call. The extension methods hook IAsyncRelayCommand instances so that each
 * new ExecutionTask they start is observed, with the command as the owner key.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

using CommunityToolkit.Mvvm.Input;

using LanriRen.WindowsDesktop.App.Services;

namespace LanriRen.WindowsDesktop.App.ErrorHandling;

public abstract class ErrorVisualizerBase : IErrorVisualizer, IDisposable
{
    private readonly IViewSynchronizer _viewSynchronizer;
    /// <summary>
    /// Guarded by a lock on the list itself in ObserveTask and Dispose. Entries hold their owner
    /// key only through a weak reference.
    /// </summary>
    private readonly IList<TaskObserver> _observers = new List<TaskObserver>();

    protected ErrorVisualizerBase(IViewSynchronizer viewSynchronizer)
    {
        _viewSynchronizer = viewSynchronizer;
    }

    /// <summary>
    /// Reuses the observer whose owner is the same reference as ownerKey, so a new task for that
    /// owner replaces the one being watched. A null ownerKey never matches and always gets a fresh
    /// observer. Example: command A starts task 1 and then task 2; the second call finds A's
    /// observer, which stops waiting on task 1.
    /// </summary>
    public void ObserveTask(object? ownerKey, Task task, bool ignoreCancellation)
    {
        lock (_observers)
        {
            var deadObservers = new List<TaskObserver>();
            TaskObserver? foundObserver = null;

            // One pass both finds the match and collects dead entries. A matched entry is never
            // marked dead here, because a live target proves its owner still exists, and a
            // collected owner's OwnerKey is null so it cannot match.
            foreach (var observer in _observers)
            {
                if (foundObserver is null && ownerKey is not null && observer.OwnerKey == ownerKey)
                {
                    foundObserver = observer;
                }
                else if (!observer.IsAlive)
                {
                    deadObservers.Add(observer);
                }
            }

            // Removal happens after the loop because a List cannot be modified while foreach
            // enumerates it. Cancelling first ends any wait still pending on the dead observer's
            // task.
            foreach (var deadObserver in deadObservers)
            {
                deadObserver.Cancel();
                _ = _observers.Remove(deadObserver);
            }

            if (foundObserver is null)
                _observers.Add(foundObserver = new TaskObserver(this, ownerKey));

            // Runs under the list lock, so two threads reporting for the same owner cannot both
            // create an observer.
            foundObserver.Observe(task, ignoreCancellation);
        }
    }

    /// <summary>
    /// Waits on the view synchronizer before any Core call. A top-level AggregateException is
    /// unpacked into its direct inner exceptions and shown as a list; aggregates nested inside it
    /// are passed on unchanged.
    /// </summary>
    public async Task ShowErrorAsync(Exception exception, CancellationToken cancellationToken = default)
    {
        await _viewSynchronizer.JoinAsync(cancellationToken);

        if (exception is AggregateException aggregatedException)
        {
            await CoreShowErrorsAsync(aggregatedException.InnerExceptions, cancellationToken);
            return;
        }

        await CoreShowErrorAsync(exception, cancellationToken);
    }

    public async Task ShowErrorsAsync(IEnumerable<Exception> exceptions, CancellationToken cancellationToken = default)
    {
        await _viewSynchronizer.JoinAsync(cancellationToken);

        // Materialised once, so the caller's sequence is enumerated only a single time.
        Exception[] exceptionsArray = exceptions.ToArray();

        // Two or more errors go to the list display. Exactly one error goes back through
        // ShowErrorAsync, so an AggregateException is still unpacked; that path waits on the
        // synchronizer a second time. An empty sequence shows nothing.
        if (exceptionsArray.Length > 1)
        {
            await CoreShowErrorsAsync(exceptionsArray, cancellationToken);
        }

        if (exceptionsArray.Length == 1)
        {
            await ShowErrorAsync(exceptionsArray[0], cancellationToken);
        }
    }

    /// <summary>
    /// Cancels every observer, so their pending waits end without reporting, and then drops them.
    /// </summary>
    public virtual void Dispose()
    {
        lock (_observers)
        {
            foreach (TaskObserver observer in _observers)
            {
                observer.Cancel();
            }

            _observers.Clear();
        }
    }

    /// <summary>
    /// Through the paths shown here, this never receives a top-level AggregateException, because
    /// ShowErrorAsync unpacks it first.
    /// </summary>
    protected abstract Task CoreShowErrorAsync(Exception exception, CancellationToken cancellationToken);

    /// <summary>
    /// Receives either an aggregate's inner exceptions, in any count, or a caller's sequence of two
    /// or more errors.
    /// </summary>
    protected abstract Task CoreShowErrorsAsync(IReadOnlyList<Exception> exceptions, CancellationToken cancellationToken);

    /// <summary>
    /// Watches one owner's most recent task. Each observed task gets its own
    /// CancellationTokenSource, and the previous source is cancelled, so the wait on a replaced
    /// task stops.
    /// </summary>
    private class TaskObserver
    {
        /// <summary>
        /// The enclosing visualizer; errors are shown through its public ShowErrorAsync.
        /// </summary>
        private readonly IErrorVisualizer _errorVisualizer;
        /// <summary>
        /// Weak, so the observer does not keep its owner alive. Null for keyless observers.
        /// </summary>
        private readonly WeakReference? _ownerKeyRef;
        /// <summary>
        /// Weak, so a finished task can be collected. Used only to skip observing the same task
        /// instance twice.
        /// </summary>
        private WeakReference<Task>? _lastTaskRef;
        private CancellationTokenSource? _cancelTokenSource;
        /// <summary>
        /// Written by ObserveAsync. It matters only for keyless observers, whose liveness ends when
        /// their task does.
        /// </summary>
        private bool _isCompleted;

        public TaskObserver(IErrorVisualizer errorVisualizer, object? ownerKey)
        {
            _errorVisualizer = errorVisualizer;
            _ownerKeyRef = ownerKey is null ? null : new WeakReference(ownerKey);
        }

        /// <summary>
        /// Example: an observer keyed by a command stays alive while the command is reachable, even
        /// when idle. A keyless observer becomes dead once its task has finished.
        /// </summary>
        public bool IsAlive => _ownerKeyRef?.IsAlive ?? (_isCompleted == false);
        public object? OwnerKey => _ownerKeyRef?.Target;

        public void Observe(Task task, bool ignoreCancellation)
        {
            // Locks the observer itself, so concurrent Observe calls cannot interleave the
            // last-task check with the token swap.
            lock (this)
            {
                // The same task instance reported twice, for example by the initial check and by a
                // property change, is watched only once.
                if (_lastTaskRef is not null && _lastTaskRef.TryGetTarget(out Task? lastTask) && lastTask == task)
                    return;

                // An existing WeakReference<Task> is retargeted rather than replaced.
                if (_lastTaskRef is null)
                    _lastTaskRef = new WeakReference<Task>(task);
                else
                    _lastTaskRef.SetTarget(task);

                var cancelTokenSource = new CancellationTokenSource();
                // Swapping in the new source cancels and disposes the previous one, which ends the
                // wait on the replaced task.
                SetCancelTokenSource(cancelTokenSource);
                // Not awaited: errors are reported from inside ObserveAsync, not to the caller.
                _ = ObserveAsync(task, ignoreCancellation, cancelTokenSource.Token);
            }
        }

        public void Cancel() => SetCancelTokenSource(null);

        private void SetCancelTokenSource(CancellationTokenSource? cancelTokenSource)
        {
            // Interlocked.Exchange makes the swap atomic, so each old source is cancelled and
            // disposed by exactly one caller, even when Cancel runs at the same time as Observe.
            CancellationTokenSource? oldCancelTokenSource = Interlocked.Exchange(ref _cancelTokenSource, cancelTokenSource);
            if (oldCancelTokenSource is not null)
            {
                oldCancelTokenSource.Cancel();
                oldCancelTokenSource.Dispose();
            }
        }

        private async Task ObserveAsync(Task task, bool ignoreCancellation, CancellationToken cancellationToken)
        {
            _isCompleted = false;
            try
            {
                // WaitAsync lets cancellation end this wait without touching the task itself.
                // Awaiting a faulted task rethrows its first inner exception, and the continuation
                // resumes on the captured context.
                await task.WaitAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: true);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }
            catch (OperationCanceledException) when (ignoreCancellation)
            {
            }
            catch (Exception exception) when (cancellationToken.IsCancellationRequested is false)
            {
                // Reached for any failure while this wait was not cancelled. That includes an
                // OperationCanceledException when ignoreCancellation is false, because the earlier
                // filters only swallow cancellations from this observer's own token or ones the
                // caller chose to ignore.
                await _errorVisualizer.ShowErrorAsync(exception, cancellationToken);
            }
            finally
            {
                // Set on every exit path, so a keyless observer is removed after its task ends in
                // any way.
                _isCompleted = true;
            }
        }
    }
}

public static class ErrorVisualizerExtensions
{
    /// <summary>
    /// Reflects over public instance properties whose declared type is assignable to
    /// IAsyncRelayCommand and observes each non-null value. Properties declared as a broader type
    /// are skipped, and commands assigned to the properties later are not picked up.
    /// </summary>
    public static void ObserverAllAsyncRelayCommands(this IErrorVisualizer @this, object vm, bool ignoreCancellation = false)
    {
        foreach (var prop in vm.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Where(p => p.PropertyType.IsAssignableTo(typeof(IAsyncRelayCommand))))
        {
            if (prop.GetValue(vm, null) is IAsyncRelayCommand command)
                CoreObserveExecution(@this, command, ignoreCancellation);
        }
    }

    /// <summary>
    /// This and the following fixed-arity overloads forward their commands in argument order, all
    /// with the same ignoreCancellation.
    /// </summary>
    public static void ObserveExecution(this IErrorVisualizer @this, IAsyncRelayCommand command, bool ignoreCancellation = false)
        => CoreObserveExecution(@this, command, ignoreCancellation);

    public static void ObserveExecution(this IErrorVisualizer @this, IAsyncRelayCommand command1, IAsyncRelayCommand command2, bool ignoreCancellation = false)
    {
        CoreObserveExecution(@this, command1, ignoreCancellation);
        CoreObserveExecution(@this, command2, ignoreCancellation);
    }

    public static void ObserveExecution(this IErrorVisualizer @this, IAsyncRelayCommand command1, IAsyncRelayCommand command2, IAsyncRelayCommand command3, bool ignoreCancellation = false)
    {
        CoreObserveExecution(@this, command1, ignoreCancellation);
        CoreObserveExecution(@this, command2, ignoreCancellation);
        CoreObserveExecution(@this, command3, ignoreCancellation);
    }

    public static void ObserveExecution(this IErrorVisualizer @this, IAsyncRelayCommand command1, IAsyncRelayCommand command2, IAsyncRelayCommand command3, IAsyncRelayCommand command4, bool ignoreCancellation = false)
    {
        CoreObserveExecution(@this, command1, ignoreCancellation);
        CoreObserveExecution(@this, command2, ignoreCancellation);
        CoreObserveExecution(@this, command3, ignoreCancellation);
        CoreObserveExecution(@this, command4, ignoreCancellation);
    }

    public static void ObserveExecution(this IErrorVisualizer @this, IAsyncRelayCommand command1, IAsyncRelayCommand command2, IAsyncRelayCommand command3, IAsyncRelayCommand command4, IAsyncRelayCommand command5, bool ignoreCancellation = false)
    {
        CoreObserveExecution(@this, command1, ignoreCancellation);
        CoreObserveExecution(@this, command2, ignoreCancellation);
        CoreObserveExecution(@this, command3, ignoreCancellation);
        CoreObserveExecution(@this, command4, ignoreCancellation);
        CoreObserveExecution(@this, command5, ignoreCancellation);
    }

    public static void ObserveExecution(this IErrorVisualizer @this, IAsyncRelayCommand command1, IAsyncRelayCommand command2, IAsyncRelayCommand command3, IAsyncRelayCommand command4, IAsyncRelayCommand command5, IAsyncRelayCommand command6, bool ignoreCancellation = false)
    {
        CoreObserveExecution(@this, command1, ignoreCancellation);
        CoreObserveExecution(@this, command2, ignoreCancellation);
        CoreObserveExecution(@this, command3, ignoreCancellation);
        CoreObserveExecution(@this, command4, ignoreCancellation);
        CoreObserveExecution(@this, command5, ignoreCancellation);
        CoreObserveExecution(@this, command6, ignoreCancellation);
    }

    public static void ObserveExecution(this IErrorVisualizer @this, IAsyncRelayCommand command1, IAsyncRelayCommand command2, IAsyncRelayCommand command3, IAsyncRelayCommand command4, IAsyncRelayCommand command5, IAsyncRelayCommand command6, IAsyncRelayCommand command7, bool ignoreCancellation = false)
    {
        CoreObserveExecution(@this, command1, ignoreCancellation);
        CoreObserveExecution(@this, command2, ignoreCancellation);
        CoreObserveExecution(@this, command3, ignoreCancellation);
        CoreObserveExecution(@this, command4, ignoreCancellation);
        CoreObserveExecution(@this, command5, ignoreCancellation);
        CoreObserveExecution(@this, command6, ignoreCancellation);
        CoreObserveExecution(@this, command7, ignoreCancellation);
    }

    public static void ObserveExecution(this IErrorVisualizer @this, IAsyncRelayCommand command1, IAsyncRelayCommand command2, IAsyncRelayCommand command3, IAsyncRelayCommand command4, IAsyncRelayCommand command5, IAsyncRelayCommand command6, IAsyncRelayCommand command7, IAsyncRelayCommand command8, bool ignoreCancellation = false)
    {
        CoreObserveExecution(@this, command1, ignoreCancellation);
        CoreObserveExecution(@this, command2, ignoreCancellation);
        CoreObserveExecution(@this, command3, ignoreCancellation);
        CoreObserveExecution(@this, command4, ignoreCancellation);
        CoreObserveExecution(@this, command5, ignoreCancellation);
        CoreObserveExecution(@this, command6, ignoreCancellation);
        CoreObserveExecution(@this, command7, ignoreCancellation);
        CoreObserveExecution(@this, command8, ignoreCancellation);
    }

    public static void ObserveExecution(this IErrorVisualizer @this, IAsyncRelayCommand command1, IAsyncRelayCommand command2, IAsyncRelayCommand command3, IAsyncRelayCommand command4, IAsyncRelayCommand command5, IAsyncRelayCommand command6, IAsyncRelayCommand command7, IAsyncRelayCommand command8, IAsyncRelayCommand command9, bool ignoreCancellation = false)
    {
        CoreObserveExecution(@this, command1, ignoreCancellation);
        CoreObserveExecution(@this, command2, ignoreCancellation);
        CoreObserveExecution(@this, command3, ignoreCancellation);
        CoreObserveExecution(@this, command4, ignoreCancellation);
        CoreObserveExecution(@this, command5, ignoreCancellation);
        CoreObserveExecution(@this, command6, ignoreCancellation);
        CoreObserveExecution(@this, command7, ignoreCancellation);
        CoreObserveExecution(@this, command8, ignoreCancellation);
        CoreObserveExecution(@this, command9, ignoreCancellation);
    }

    /// <summary>
    /// Without a flag, cancellations are always reported as errors.
    /// </summary>
    public static void ObserveExecution(this IErrorVisualizer @this, params IAsyncRelayCommand[] commands) =>
        CoreObserveExecution(@this, commands.AsEnumerable(), false);

    public static void ObserveExecution(this IErrorVisualizer @this, bool ignoreCancellation, params IAsyncRelayCommand[] commands) =>
        CoreObserveExecution(@this, commands.AsEnumerable(), ignoreCancellation);

    public static void ObserveExecution(this IErrorVisualizer @this, IEnumerable<IAsyncRelayCommand> commands, bool ignoreCancellation = false) =>
        CoreObserveExecution(@this, commands, ignoreCancellation);

    private static void CoreObserveExecution(IErrorVisualizer errorVisualizer, IEnumerable<IAsyncRelayCommand> commands, bool ignoreCancellation)
    {
        foreach (var command in commands)
        {
            CoreObserveExecution(errorVisualizer, command, ignoreCancellation);
        }
    }

    /// <summary>
    /// Uses the command itself as the owner key, so each command has one observer and each new
    /// ExecutionTask replaces the one previously watched.
    /// </summary>
    private static void CoreObserveExecution(IErrorVisualizer errorVisualizer, IAsyncRelayCommand command, bool ignoreCancellation)
    {
        command.PropertyChanged += delegate (object? sender, PropertyChangedEventArgs e)
        {
            // Reacts only to ExecutionTask changes; a null task is ignored.
            if (sender is not IAsyncRelayCommand c || e.PropertyName != nameof(IAsyncRelayCommand.ExecutionTask))
                return;

            if (c.ExecutionTask is not null)
                errorVisualizer.ObserveTask(c, c.ExecutionTask, ignoreCancellation);
        };

        // Covers a run that is already in progress when the hook is attached.
        if (command.ExecutionTask is not null)
            errorVisualizer.ObserveTask(command, command.ExecutionTask, ignoreCancellation);
    }
}
