/*
 * Binds main-view navigation to one view-model type, so TryShowAsync needs no type argument. Its
 * four overloads take nothing, a synchronous or awaitable preparation callback, or an instance,
 * and each returns the view-model.
 */
namespace LanriRen.WindowsDesktop.App.Navigation;

/// <summary>
/// Shows <typeparamref name="TViewModel"/> as the main view through the <see cref="IMainViewNavigationService"/>.
/// </summary>
public interface IMainViewNavigator<TViewModel> : IObservableNavigationService
    where TViewModel : class
{
    Task<TViewModel> TryShowAsync(CancellationToken cancellationToken = default);
    Task<TViewModel> TryShowAsync(Action<TViewModel> viewModelCallback, CancellationToken cancellationToken = default);
    Task<TViewModel> TryShowAsync(Func<TViewModel, CancellationToken, Task> asyncViewModelCallback, CancellationToken cancellationToken = default);
    Task<TViewModel> TryShowAsync(TViewModel viewModel, CancellationToken cancellationToken = default);
}
