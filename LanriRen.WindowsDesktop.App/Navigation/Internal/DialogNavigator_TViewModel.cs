/*
 * Fixes a dialog view model type so callers can open that dialog without naming the type on each
 * call. Every method forwards to the shared dialog navigation service, while browsing and dropping
 * come from the DialogNavigator base. Each result is the view model once its dialog ends, or null
 * if the show is refused.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace LanriRen.WindowsDesktop.App.Navigation.Internal
{
    internal sealed class DialogNavigator<TViewModel> : DialogNavigator, IDialogNavigator<TViewModel>
         where TViewModel : class , LanriRen.WindowsDesktop.App.ViewModels.Dialogs.IDialogViewModel
    {
        public DialogNavigator(IDialogNavigationService dialogNavigationService) : base(dialogNavigationService) { }

        /// <summary>
        /// Root variants open only when no dialog is active; otherwise they complete at once with
        /// null and build no view model.
        /// </summary>
        public Task<TViewModel> TryShowRootAsync(CancellationToken cancellationToken = default) => _navigationService.TryShowRootAsync<TViewModel>(cancellationToken);
        public Task<TViewModel> TryShowRootAsync(Action<TViewModel> viewModelCallback, CancellationToken cancellationToken = default) => _navigationService.TryShowRootAsync<TViewModel>(viewModelCallback, cancellationToken);
        public Task<TViewModel> TryShowRootAsync(Func<TViewModel, CancellationToken, Task> asyncViewModelCallback, CancellationToken cancellationToken = default) => _navigationService.TryShowRootAsync<TViewModel>(asyncViewModelCallback, cancellationToken);
        /// <summary>
        /// The type argument is inferred from viewModel, which is already TViewModel here.
        /// </summary>
        public Task<TViewModel> TryShowRootAsync(TViewModel viewModel, CancellationToken cancellationToken = default) => _navigationService.TryShowRootAsync(viewModel, cancellationToken);

        /// <summary>
        /// Opens after the active dialog, discarding any dialogs that followed it.
        /// </summary>
        public Task<TViewModel> TryShowAsync(CancellationToken cancellationToken = default) => _navigationService.TryShowAsync<TViewModel>(cancellationToken);
        public Task<TViewModel> TryShowAsync(Action<TViewModel> viewModelCallback, CancellationToken cancellationToken = default) => _navigationService.TryShowAsync<TViewModel>(viewModelCallback, cancellationToken);
        public Task<TViewModel> TryShowAsync(TViewModel viewModel, CancellationToken cancellationToken = default) => _navigationService.TryShowAsync(viewModel, cancellationToken);
        public Task<TViewModel> TryShowAsync(Func<TViewModel, CancellationToken, Task> asyncViewModelCallback, CancellationToken cancellationToken = default) => _navigationService.TryShowAsync<TViewModel>(asyncViewModelCallback, cancellationToken);
    }
}
