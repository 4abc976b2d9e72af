using System;
using System.Threading;
using System.Threading.Tasks;
using LanriRen.WindowsDesktop.App.Navigation;

namespace LanriRen.WindowsDesktop.App.ViewModels.Dialogs;

/// <summary>
/// Represents a service that is a dialog view model.
/// </summary>
public sealed class DialogViewModelService : DialogViewModelServiceBase<object?>, IDialogViewModel
{
    /// <inheritdoc/>
    public Task Task => base.Task;

    /// <summary>
    /// Initializes a new instance of the <see cref="DialogViewModelService"/> class.
    /// </summary>
    /// <param name="navigator">The navigator that can navigate the dialog.</param>
    /// <param name="viewModel">The view-model to service.</param>
    public DialogViewModelService(IDialogNavigator navigator, object viewModel) : base(navigator, viewModel)
    {
    }

    /// <inheritdoc/>
    public Task<bool> FailAsync(Exception exception, CancellationToken cancellationToken) => base.FailAsync(exception, cancellationToken);

    /// <inheritdoc/>
    public Task<bool> CancelAsync(CancellationToken cancellationToken) => base.CancelAsync(cancellationToken);

    /// <inheritdoc/>
    public Task<bool> CloseAsync(CancellationToken cancellationToken) => CloseAsync(null, cancellationToken);

    /// <inheritdoc/>
    public void Reset() => base.Reset();
}

/// <summary>
/// Represents a service that is a dialog view model.
/// </summary>
public sealed class DialogViewModelService<TResult> : DialogViewModelServiceBase<TResult>, IDialogViewModel<TResult>
{
    /// <inheritdoc/>
    public Task<TResult> Task => base.Task;

    /// <summary>
    /// Initializes a new instance of the <see cref="DialogViewModelService"/> class.
    /// </summary>
    /// <param name="navigator">The navigator that can navigate the dialog.</param>
    /// <param name="viewModel">The view-model to service.</param>
    public DialogViewModelService(IDialogNavigator navigator, object viewModel) : base(navigator, viewModel)
    {
    }

    /// <inheritdoc/>
    public Task<bool> FailAsync(Exception exception, CancellationToken cancellationToken) => base.FailAsync(exception, cancellationToken);

    /// <inheritdoc/>
    public Task<bool> CancelAsync(CancellationToken cancellationToken) => base.CancelAsync(cancellationToken);

    /// <inheritdoc/>
    public Task<bool> CloseAsync(TResult result, CancellationToken cancellationToken) => base.CloseAsync(result, cancellationToken);

    /// <inheritdoc/>
    public void Reset() => base.Reset();
}

/// <summary>
/// Represents a service that is a dialog view model.
/// </summary>
public abstract class DialogViewModelServiceBase<TResult>
{
    private readonly IDialogNavigator _navigator;
    private readonly object _viewModel;

    /// <summary>
    /// Always reads the current source. After Reset this is a new task, while tasks obtained
    /// earlier stay completed.
    /// </summary>
    private protected Task<TResult> Task => _resultTaskSource.Task;

    /// <summary>
    /// Not readonly because Reset replaces it with a fresh source.
    /// </summary>
    private TaskCompletionSource<TResult> _resultTaskSource = new TaskCompletionSource<TResult>();

    /// <summary>
    /// Initializes a new instance of the <see cref="DialogViewModelServiceBase{TResult}"/> class.
    /// </summary>
    /// <param name="navigator">The navigator that can navigate the dialog.</param>
    /// <param name="viewModel">The view-model to service.</param>
    private protected DialogViewModelServiceBase(IDialogNavigator navigator, object viewModel)
    {
        _navigator = navigator;
        _viewModel = viewModel;
    }

    /// <summary>
    /// Terminates the dialog by failing it with the specified <see cref="Exception"/>.
    /// </summary>
    /// <param name="exception">The exception associated with the failure.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A task containing <see langword="true"/> if the dialog was failed; otherwise <see langword="false"/>.</returns>
    private protected Task<bool> FailAsync(Exception exception, CancellationToken cancellationToken)
    {
        return CloseAsync(exception, _resultTaskSource.TrySetException, cancellationToken);
    }

    /// <summary>
    /// Terminates the dialog by cancellation.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A task containing <see langword="true"/> if the dialog was cancelled; otherwise <see langword="false"/>.</returns>
    private protected Task<bool> CancelAsync(CancellationToken cancellationToken)
    {
        // The token is passed to TrySetCanceled so the cancelled task carries it.
        return CloseAsync(cancellationToken, _resultTaskSource.TrySetCanceled, cancellationToken);
    }

    /// <summary>
    /// Terminates the dialog by closing it with the specified <paramref name="result"/>.
    /// </summary>
    /// <param name="result">The result of the dialog.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A task containing <see langword="true"/> if the dialog was closed; otherwise <see langword="false"/>.</returns>
    private protected Task<bool> CloseAsync(TResult result, CancellationToken cancellationToken)
    {
        return CloseAsync(result, _resultTaskSource.TrySetResult, cancellationToken);
    }

    /// <summary>
    /// Resets the dialog, allowing it to be displayed again.
    /// </summary>
    private protected void Reset()
    {
        // Only a finished dialog can be reset. Replacing a pending source would leave its awaiters
        // waiting forever.
        if (!_resultTaskSource.Task.IsCompleted)
        {
            throw new InvalidOperationException("Cannot reset a dialog that is still displayed");
        }

        _resultTaskSource.TrySetCanceled();
        // A fresh source lets the dialog be closed, failed or cancelled once more.
        _resultTaskSource = new TaskCompletionSource<TResult>();
    }

    private async Task<bool> CloseAsync<TState>(TState state, Func<TState, bool> updateTaskSource, CancellationToken cancellationToken)
    {
        // Once the task has finished, further close, fail or cancel calls return false without
        // navigating.
        if (_resultTaskSource.Task.IsCompleted)
        {
            return false;
        }

        // The result task is completed only if the navigator actually removed the view-model. If
        // it refuses, the task stays pending and closing can be tried again.
        var dropped = await _navigator.TryDropBackAsync(_viewModel, cancellationToken);
        if (dropped)
        {
            updateTaskSource(state);
        }

        return dropped;
    }
}
