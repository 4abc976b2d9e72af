/*
 * Fixes a main view model type over the main view navigation service, forwarding every show
 * request with that type and exposing the service's active view model and Navigated event.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace LanriRen.WindowsDesktop.App.Navigation.Internal
{
    internal sealed class MainViewNavigator<TViewModel> : IMainViewNavigator<TViewModel>
        where TViewModel : class
    {
        private readonly IMainViewNavigationService _navigationService;

        public event EventHandler<NavigatedEventArgs> Navigated
        {
            // Handlers attach directly to the service's event, so they hear every main view
            // change, not only those involving TViewModel.
            add { _navigationService.Navigated += value; }
            remove { _navigationService.Navigated -= value; }
        }

        public object ActiveViewModel => _navigationService.ActiveViewModel;

        public MainViewNavigator(IMainViewNavigationService navigationService)
        {
            _navigationService = navigationService;
        }

        /// <summary>
        /// Resolves or creates TViewModel through the service's provider and returns it once shown,
        /// or null if activation is refused.
        /// </summary>
        public Task<TViewModel> TryShowAsync(CancellationToken cancellationToken = default) => _navigationService.TryShowAsync<TViewModel>(cancellationToken);
        public Task<TViewModel> TryShowAsync(TViewModel viewModel, CancellationToken cancellationToken = default) => _navigationService.TryShowAsync<TViewModel>(viewModel, cancellationToken);
        public Task<TViewModel> TryShowAsync(Action<TViewModel> viewModelCallback, CancellationToken cancellationToken = default) => _navigationService.TryShowAsync<TViewModel>(viewModelCallback, cancellationToken);
        public Task<TViewModel> TryShowAsync(Func<TViewModel, CancellationToken, Task> asyncViewModelCallback, CancellationToken cancellationToken = default) => _navigationService.TryShowAsync<TViewModel>(asyncViewModelCallback, cancellationToken);
    }
}
