using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LanriRen.WindowsDesktop.App.Navigation;

namespace LanriRen.WindowsDesktop.App.ViewModels.Dialogs;

/// <summary>
/// Represents a base class for a dialog view-model.
/// </summary>
public abstract class DialogViewModel : ObservableObject, IDialogViewModel
{
    private readonly DialogViewModelService _service;

    /// <inheritdoc/>
    public Task Task => _service.Task;

    /// <summary>
    /// The navigator used to display this dialog.
    /// </summary>
    protected IDialogNavigator Navigator { get; }

    /// <summary>
    /// A command that closes the dialog when executed.
    /// </summary>
    public IAsyncRelayCommand CloseCommand { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="DialogViewModel"/> class.
    /// </summary>
    /// <param name="navigator">The <see cref="IDialogNavigator"/> used to display the dialog.</param>
    protected DialogViewModel(IDialogNavigator navigator)
    {
        // The service receives this before any derived constructor body has run. Task and all
        // termination calls are delegated to it, so overrides that skip base never complete Task.
        _service = new DialogViewModelService(navigator, this);

        Navigator = navigator;

        // The command's bool result is not used; it only triggers the close.
        CloseCommand = new AsyncRelayCommand(OnCloseDialogAsync);
    }

    private async Task OnCloseDialogAsync()
    {
        // The command has no token of its own, so the close cannot be cancelled from here.
        await CloseAsync(default);
    }

    /// <inheritdoc/>
    public virtual Task<bool> FailAsync(Exception exception, CancellationToken cancellationToken) => _service.FailAsync(exception, cancellationToken);

    /// <inheritdoc/>
    public virtual Task<bool> CancelAsync(CancellationToken cancellationToken) => _service.CancelAsync(cancellationToken);

    /// <inheritdoc/>
    public virtual Task<bool> CloseAsync(CancellationToken cancellationToken = default) => _service.CloseAsync(cancellationToken);

    /// <inheritdoc/>
    public virtual void Reset() => _service.Reset();
}

/// <summary>
/// Represents a base class for a dialog view-model.
/// </summary>
/// <typeparam name="TResult">The result of the dialog.</typeparam>
public abstract class DialogViewModel<TResult> : ObservableObject, IDialogViewModel<TResult>
{
    private readonly DialogViewModelService<TResult> _service;

    /// <inheritdoc/>
    public Task<TResult> Task => _service.Task;

    /// <summary>
    /// The navigator used to display this dialog.
    /// </summary>
    protected IDialogNavigator Navigator { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="DialogViewModel"/> class.
    /// </summary>
    /// <param name="navigator">The <see cref="IDialogNavigator"/> used to display the dialog.</param>
    protected DialogViewModel(IDialogNavigator navigator)
    {
        // Unlike the non-generic class, there is no CloseCommand, since a close here needs a
        // TResult.
        _service = new DialogViewModelService<TResult>(navigator, this);

        Navigator = navigator;
    }

    /// <inheritdoc/>
    public virtual Task<bool> FailAsync(Exception exception, CancellationToken cancellationToken) => _service.FailAsync(exception, cancellationToken);

    /// <inheritdoc/>
    public virtual Task<bool> CancelAsync(CancellationToken cancellationToken) => _service.CancelAsync(cancellationToken);

    /// <inheritdoc/>
    public virtual Task<bool> CloseAsync(TResult result, CancellationToken cancellationToken) => _service.CloseAsync(result, cancellationToken);

    /// <inheritdoc/>
    public virtual void Reset() => _service.Reset();
}
