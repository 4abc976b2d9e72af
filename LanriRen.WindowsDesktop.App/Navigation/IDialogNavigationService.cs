/*
 * Declares dialog navigation as two families of overloads. View-models implementing
 * IDialogViewModel<TResult> give back a (success, result) tuple, and those implementing
 * IDialogViewModel give back the view-model itself. Each family has root and non-root show
 * methods. Each of these comes in four forms: no preparation, a synchronous callback, an awaitable
 * callback that receives a CancellationToken, or an instance the caller supplies. The five drop
 * and browse methods take the caller's current view-model and return a bool in the Try pattern.
 */
using LanriRen.WindowsDesktop.App.ViewModels.Dialogs;

namespace LanriRen.WindowsDesktop.App.Navigation;

/// <summary>
/// Shows dialogs as a chain of view-models (a root dialog, previous and following ones) and drops them again.
/// A view-model is created by dependency injection and prepared by the callback before it is shown;
/// the task completes when the dialog is closed.
/// </summary>
public interface IDialogNavigationService : IObservableNavigationService
{
    /// <summary>
    /// The constraint ties TViewModel to IDialogViewModel&lt;TResult&gt;, so TResult must match
    /// what the view-model implements. C# does not infer type arguments from constraints, so both
    /// must be written out at the call.
    /// </summary>
    Task<(bool success, TResult result)> TryShowRootAsync<TViewModel, TResult>(CancellationToken cancellationToken = default)
        where TViewModel : class, IDialogViewModel<TResult>;
    Task<(bool success, TResult result)> TryShowRootAsync<TViewModel, TResult>(Action<TViewModel> viewModelCallback, CancellationToken cancellationToken = default)
        where TViewModel : class, IDialogViewModel<TResult>;
    /// <summary>
    /// The callback receives the view-model and a CancellationToken and returns a Task, so
    /// preparation such as loading data can be awaited instead of done synchronously.
    /// </summary>
    Task<(bool success, TResult result)> TryShowRootAsync<TViewModel, TResult>(Func<TViewModel, CancellationToken, Task> asyncViewModelCallback, CancellationToken cancellationToken = default)
        where TViewModel : class, IDialogViewModel<TResult>;
    /// <summary>
    /// This form takes a view-model the caller already created instead of one from dependency
    /// injection. TViewModel can be inferred from the argument, but TResult still cannot, because
    /// it appears only in the constraint.
    /// </summary>
    Task<(bool success, TResult result)> TryShowRootAsync<TViewModel, TResult>(TViewModel viewModel, CancellationToken cancellationToken = default)
        where TViewModel : class, IDialogViewModel<TResult>;

    /// <summary>
    /// These are the non-root counterparts of the root methods above, with the same four kinds of
    /// input and the same tuple result.
    /// </summary>
    Task<(bool success, TResult result)> TryShowAsync<TViewModel, TResult>(CancellationToken cancellationToken = default)
        where TViewModel : class, IDialogViewModel<TResult>;
    Task<(bool success, TResult result)> TryShowAsync<TViewModel, TResult>(Action<TViewModel> viewModelCallback, CancellationToken cancellationToken = default)
        where TViewModel : class, IDialogViewModel<TResult>;
    Task<(bool success, TResult result)> TryShowAsync<TViewModel, TResult>(Func<TViewModel, CancellationToken, Task> asyncViewModelCallback, CancellationToken cancellationToken = default)
        where TViewModel : class, IDialogViewModel<TResult>;
    Task<(bool success, TResult result)> TryShowAsync<TViewModel, TResult>(TViewModel viewModel, CancellationToken cancellationToken = default)
        where TViewModel : class, IDialogViewModel<TResult>;

    /// <summary>
    /// In the family without a result, the task's type is the view-model itself, so after the
    /// dialog closes the caller reads whatever state the dialog left on it.
    /// </summary>
    Task<TViewModel> TryShowRootAsync<TViewModel>(CancellationToken cancellationToken = default)
        where TViewModel : class, IDialogViewModel;
    Task<TViewModel> TryShowRootAsync<TViewModel>(Action<TViewModel> viewModelCallback, CancellationToken cancellationToken = default)
        where TViewModel : class, IDialogViewModel;
    Task<TViewModel> TryShowRootAsync<TViewModel>(Func<TViewModel, CancellationToken, Task> asyncViewModelCallback, CancellationToken cancellationToken = default)
        where TViewModel : class, IDialogViewModel;
    Task<TViewModel> TryShowRootAsync<TViewModel>(TViewModel viewModel, CancellationToken cancellationToken = default)
        where TViewModel : class, IDialogViewModel;

    Task<TViewModel> TryShowAsync<TViewModel>(CancellationToken cancellationToken = default)
        where TViewModel : class, IDialogViewModel;
    Task<TViewModel> TryShowAsync<TViewModel>(Action<TViewModel> viewModelCallback, CancellationToken cancellationToken = default)
        where TViewModel : class, IDialogViewModel;
    Task<TViewModel> TryShowAsync<TViewModel>(Func<TViewModel, CancellationToken, Task> asyncViewModelCallback, CancellationToken cancellationToken = default)
        where TViewModel : class, IDialogViewModel;
    Task<TViewModel> TryShowAsync<TViewModel>(TViewModel viewModel, CancellationToken cancellationToken = default)
        where TViewModel : class, IDialogViewModel;

    /// <summary>
    /// These move within the chain of dialogs. Each takes the view-model the caller holds as
    /// current and reports through the bool whether the step was taken.
    /// </summary>
    Task<bool> TryDropToMainAsync(object currentViewModel, CancellationToken cancellationToken = default);
    Task<bool> TryShowPreviousAsync(object currentViewModel, CancellationToken cancellationToken = default);
    Task<bool> TryShowFollowingAsync(object currentViewModel, CancellationToken cancellationToken = default);
    Task<bool> TryDropBackAsync(object currentViewModel, CancellationToken cancellationToken = default);
    Task<bool> TryDropFollowingAsync(object currentViewModel, CancellationToken cancellationToken = default);
}
