/*
 * Splits dialog navigation into typed navigators: a non-generic base with the chain operations,
 * and two generic interfaces that fix the view-model type. One is for view-models without a result
 * and returns the view-model; the other, for IDialogViewModel<TResult>, returns a (success,
 * result) tuple. Because the type parameters belong to the interface, the show methods need no
 * type arguments at the call, unlike the generic methods of IDialogNavigationService. All three
 * inherit Navigated and ActiveViewModel from IObservableNavigationService.
 */
using LanriRen.WindowsDesktop.App.ViewModels.Dialogs;

namespace LanriRen.WindowsDesktop.App.Navigation;

/// <summary>
/// Drops and browses the dialogs of the <see cref="IDialogNavigationService"/>; <c>currentViewModel</c>
/// must be the active dialog (or <see langword="null"/>).
/// </summary>
public interface IDialogNavigator : IObservableNavigationService
{
    /// <summary>
    /// These are the same five chain operations, with the same signatures, that
    /// IDialogNavigationService declares, so a typed navigator can drop and browse dialogs on its
    /// own.
    /// </summary>
    Task<bool> TryDropToMainAsync(object currentViewModel, CancellationToken cancellationToken = default);
    Task<bool> TryShowPreviousAsync(object currentViewModel, CancellationToken cancellationToken = default);
    Task<bool> TryShowFollowingAsync(object currentViewModel, CancellationToken cancellationToken = default);
    Task<bool> TryDropBackAsync(object currentViewModel, CancellationToken cancellationToken = default);
    Task<bool> TryDropFollowingAsync(object currentViewModel, CancellationToken cancellationToken = default);
}

/// <summary>
/// Shows dialogs of view-model <typeparamref name="TViewModel"/>; the task gives the view-model once the dialog is closed.
/// </summary>
public interface IDialogNavigator<TViewModel> : IDialogNavigator
    where TViewModel : class, IDialogViewModel
{
    /// <summary>
    /// Each show method has four forms: plain, prepared by a synchronous callback, prepared by an
    /// awaitable callback given a CancellationToken, or given an instance the caller made.
    /// </summary>
    Task<TViewModel> TryShowRootAsync(CancellationToken cancellationToken = default);
    Task<TViewModel> TryShowRootAsync(Action<TViewModel> viewModelCallback, CancellationToken cancellationToken = default);
    Task<TViewModel> TryShowRootAsync(Func<TViewModel, CancellationToken, Task> asyncViewModelCallback, CancellationToken cancellationToken = default);
    Task<TViewModel> TryShowRootAsync(TViewModel viewModel, CancellationToken cancellationToken = default);

    /// <summary>
    /// These are the non-root forms, taking the same inputs as the root ones above.
    /// </summary>
    Task<TViewModel> TryShowAsync(CancellationToken cancellationToken = default);
    Task<TViewModel> TryShowAsync(Action<TViewModel> viewModelCallback, CancellationToken cancellationToken = default);
    Task<TViewModel> TryShowAsync(Func<TViewModel, CancellationToken, Task> asyncViewModelCallback, CancellationToken cancellationToken = default);
    Task<TViewModel> TryShowAsync(TViewModel viewModel, CancellationToken cancellationToken = default);
}

/// <summary>
/// Shows dialogs of view-model <typeparamref name="TViewModel"/>; the task gives the dialog's result once it is closed.
/// </summary>
public interface IDialogNavigator<TViewModel, TResult> : IDialogNavigator
    where TViewModel : class, IDialogViewModel<TResult>
{
    /// <summary>
    /// TResult comes from the interface, so the (success, result) tuple type is fixed once where
    /// the navigator type is named, not at each call.
    /// </summary>
    Task<(bool success, TResult result)> TryShowRootAsync(CancellationToken cancellationToken = default);
    Task<(bool success, TResult result)> TryShowRootAsync(Action<TViewModel> viewModelCallback, CancellationToken cancellationToken = default);
    Task<(bool success, TResult result)> TryShowRootAsync(Func<TViewModel, CancellationToken, Task> asyncViewModelCallback, CancellationToken cancellationToken = default);
    Task<(bool success, TResult result)> TryShowRootAsync(TViewModel viewModel, CancellationToken cancellationToken = default);

    Task<(bool success, TResult result)> TryShowAsync(CancellationToken cancellationToken = default);
    Task<(bool success, TResult result)> TryShowAsync(Action<TViewModel> viewModelCallback, CancellationToken cancellationToken = default);
    Task<(bool success, TResult result)> TryShowAsync(Func<TViewModel, CancellationToken, Task> asyncViewModelCallback, CancellationToken cancellationToken = default);
    Task<(bool success, TResult result)> TryShowAsync(TViewModel viewModel, CancellationToken cancellationToken = default);
}
