/*
 * Tracks a single active main view whose item is the view model itself, and activates new ones
 * through the base class. View models are built from the service provider or supplied by the
 * caller, optionally set up by a callback, and then activated; each typed result is the view
 * model, or null when the base refuses. Hiding the main view first closes every dialog through the
 * dialog navigation service and goes on only if that succeeds.
 */
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace LanriRen.WindowsDesktop.App.Navigation.Internal
{
    internal sealed class MainViewNavigationService : NavigationServiceBase<object>, IMainViewNavigationService
    {
        /// <summary>
        /// Identity mapping, because the active item already is the view model.
        /// </summary>
        private static readonly Func<object, object> _getViewModel = x => x;

        // NOTE: Dialog Navigation Service is requred to check whether main-view is hidable
        private readonly IServiceProvider _serviceProvider;
        /// <summary>
        /// Used only by TryHideActiveAsync, to close dialogs before the main view is cleared.
        /// </summary>
        private readonly IDialogNavigationService _dialogNavigationService;

        public MainViewNavigationService(IServiceProvider serviceProvider, IDialogNavigationService dialogNavigationService)
            : base(_getViewModel)
        {
            _serviceProvider = serviceProvider;
            _dialogNavigationService = dialogNavigationService;
        }


        // Hide ----

        public async Task<bool> TryHideActiveAsync(CancellationToken cancellationToken = default)
        {
            // Dialogs are closed first; if that fails, the main view stays shown and false is
            // returned.
            if (await _dialogNavigationService.TryDropToMainAsync(null, cancellationToken))
            {
                return await TrySetActiveItemAsync(null, cancellationToken);
            }
            else
            {
                return false;
            }
        }


        // ViewModel-related-data pre-preparation display ----

        public Task<TViewModel> TryShowAsync<TViewModel>(CancellationToken cancellationToken = default)
            where TViewModel : class
        {
            // The cast picks the synchronous-callback overload, since a bare null would match
            // several overloads.
            return TryShowAsync<TViewModel>((Action<TViewModel>)null, cancellationToken);
        }

        public Task<TViewModel> TryShowAsync<TViewModel>(Action<TViewModel> viewModelCallback, CancellationToken cancellationToken = default)
            where TViewModel : class
        {
            // This method is not async, so cancellation and construction errors throw from the
            // call itself rather than through the returned task.
            cancellationToken.ThrowIfCancellationRequested();

            TViewModel viewModel = ActivatorUtilities.GetServiceOrCreateInstance<TViewModel>(_serviceProvider);
            viewModelCallback?.Invoke(viewModel);

            return TryShowAsync(viewModel, cancellationToken);
        }

        public async Task<TViewModel> TryShowAsync<TViewModel>(Func<TViewModel, CancellationToken, Task> asyncViewModelCallback, CancellationToken cancellationToken = default)
            where TViewModel : class
        {
            cancellationToken.ThrowIfCancellationRequested();

            TViewModel viewModel = ActivatorUtilities.GetServiceOrCreateInstance<TViewModel>(_serviceProvider);

            if (asyncViewModelCallback != null)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await asyncViewModelCallback.Invoke(viewModel, cancellationToken);
            }

            return await TryShowAsync<TViewModel>(viewModel, cancellationToken);
        }

        public async Task<TViewModel> TryShowAsync<TViewModel>(TViewModel newViewModel, CancellationToken cancellationToken = default)
            where TViewModel : class
        {
            // A refused activation returns null; the view model is neither kept nor disposed here.
            return await TrySetActiveItemAsync(newViewModel, cancellationToken) ? newViewModel : default;
        }


        // Assume view model display ----

        public async Task<bool> TryShowAsync(object viewModel, CancellationToken cancellationToken = default)
        {
            // For a view model whose type is known only at run time; reports only whether
            // activation succeeded.
            return await TrySetActiveItemAsync(viewModel, cancellationToken);
        }


        // Inner methods ----

        protected override IEnumerable<object> GetAliveViewModels()
        {
            // At most one view model is alive, the active one.
            if (ActiveItem != null) { yield return ActiveItem; }
        }
    }
}
