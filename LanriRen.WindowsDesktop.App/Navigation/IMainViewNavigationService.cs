namespace LanriRen.WindowsDesktop.App.Navigation;

/// <summary>
/// Shows one main view-model at a time; a view-model is created by dependency injection and prepared by the callback.
/// </summary>
public interface IMainViewNavigationService : IObservableNavigationService
{
    Task<bool> TryHideActiveAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The overloads differ only in how the view-model is obtained: created, prepared by a
    /// callback, prepared asynchronously, or passed in ready.
    /// </summary>
    Task<TViewModel> TryShowAsync<TViewModel>(CancellationToken cancellationToken = default)
        where TViewModel : class;
    Task<TViewModel> TryShowAsync<TViewModel>(Action<TViewModel> viewModelCallback, CancellationToken cancellationToken = default)
        where TViewModel : class;
    Task<TViewModel> TryShowAsync<TViewModel>(Func<TViewModel, CancellationToken, Task> asyncViewModelCallback, CancellationToken cancellationToken = default)
        where TViewModel : class;
    Task<TViewModel> TryShowAsync<TViewModel>(TViewModel viewModel, CancellationToken cancellationToken = default)
        where TViewModel : class;

    /// <summary>
    /// For a view-model whose type is known only at run time; returns whether it became the active
    /// one.
    /// </summary>
    Task<bool> TryShowAsync(object viewModel, CancellationToken cancellationToken = default);
}
