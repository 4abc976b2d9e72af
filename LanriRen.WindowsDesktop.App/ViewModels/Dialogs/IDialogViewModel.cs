using System;
using System.Threading;
using System.Threading.Tasks;

namespace LanriRen.WindowsDesktop.App.ViewModels.Dialogs;

/// <summary>
/// The members every dialog view-model has, whatever its result.
/// </summary>
public interface IDialogViewModelBase
{
    /// <summary>
    /// Terminates the dialog by failing it with the specified <see cref="Exception"/>.
    /// </summary>
    Task<bool> FailAsync(Exception exception, CancellationToken cancellationToken = default);

    /// <summary>
    /// Terminates the dialog by cancellation.
    /// </summary>
    Task<bool> CancelAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Resets the dialog, allowing it to be displayed again.
    /// </summary>
    void Reset();
}

/// <summary>
/// A dialog view-model without result.
/// </summary>
public interface IDialogViewModel : IDialogViewModelBase
{
    /// <summary>
    /// Completes when the dialog is closed.
    /// </summary>
    Task Task { get; }

    /// <summary>
    /// Terminates the dialog by closing it.
    /// </summary>
    Task<bool> CloseAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// A dialog view-model with a result.
/// </summary>
/// <typeparam name="TResult">The result of the dialog.</typeparam>
public interface IDialogViewModel<TResult> : IDialogViewModelBase
{
    /// <summary>
    /// Completes with the result when the dialog is closed.
    /// </summary>
    Task<TResult> Task { get; }

    /// <summary>
    /// Terminates the dialog by closing it with the specified <paramref name="result"/>.
    /// </summary>
    Task<bool> CloseAsync(TResult result, CancellationToken cancellationToken = default);
}
