/*
 * Exposes the dialog navigation service's browsing and dropping operations through
 * IDialogNavigator by forwarding each call unchanged, and serves as the base for the typed dialog
 * navigators that add show operations.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace LanriRen.WindowsDesktop.App.Navigation.Internal
{
    internal class DialogNavigator : IDialogNavigator
    {
        /// <summary>
        /// Private protected so only derived navigators in this assembly can reach the service to
        /// issue show calls.
        /// </summary>
        private protected readonly IDialogNavigationService _navigationService;

        public event EventHandler<NavigatedEventArgs> Navigated
        {
            // Handlers attach to the service's event itself, so every navigator sharing the
            // service sees the same notifications, and removing a handler through any of them
            // detaches it.
            add { _navigationService.Navigated += value; }
            remove { _navigationService.Navigated -= value; }
        }

        /// <summary>
        /// Read from the service on each access, never cached.
        /// </summary>
        public object ActiveViewModel => _navigationService.ActiveViewModel;

        public DialogNavigator(IDialogNavigationService dialogNavigationService)
        {
            _navigationService = dialogNavigationService;
        }

        public Task<bool> TryDropToMainAsync(object currentViewModel, CancellationToken cancellationToken = default) => _navigationService.TryDropToMainAsync(currentViewModel, cancellationToken);

        public Task<bool> TryShowPreviousAsync(object currentViewModel, CancellationToken cancellationToken = default) => _navigationService.TryShowPreviousAsync(currentViewModel, cancellationToken);

        public Task<bool> TryShowFollowingAsync(object currentViewModel, CancellationToken cancellationToken = default) => _navigationService.TryShowFollowingAsync(currentViewModel, cancellationToken);

        public Task<bool> TryDropBackAsync(object currentViewModel, CancellationToken cancellationToken = default) => _navigationService.TryDropBackAsync(currentViewModel, cancellationToken);

        public Task<bool> TryDropFollowingAsync(object currentViewModel, CancellationToken cancellationToken = default) => _navigationService.TryDropFollowingAsync(currentViewModel, cancellationToken);
    }
}
