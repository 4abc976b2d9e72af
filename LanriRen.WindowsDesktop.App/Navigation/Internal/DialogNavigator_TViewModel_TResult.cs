/*
 * Typed navigator for dialogs that produce a TResult. It fixes both type parameters and forwards
 * each show request to the dialog navigation service, while the DialogNavigator base supplies
 * browsing and dropping. Each result is a (success, result) pair in which success is false when
 * the show is refused, so a default TResult can be told apart from a real outcome.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace LanriRen.WindowsDesktop.App.Navigation.Internal
{
    internal sealed class DialogNavigator<TViewModel, TResult> : DialogNavigator, IDialogNavigator<TViewModel, TResult> 
        where TViewModel : class, LanriRen.WindowsDesktop.App.ViewModels.Dialogs.IDialogViewModel<TResult>
    {
        public DialogNavigator(IDialogNavigationService dialogNavigationService) : base(dialogNavigationService) { }

        /// <summary>
        /// Completes with (false, default) at once when a dialog is already active, without
        /// building the view model.
        /// </summary>
        public Task<(bool success, TResult result)> TryShowRootAsync(CancellationToken cancellationToken = default) => _navigationService.TryShowRootAsync<TViewModel, TResult>(cancellationToken);
        public Task<(bool success, TResult result)> TryShowRootAsync(Action<TViewModel> viewModelCallback, CancellationToken cancellationToken = default) => _navigationService.TryShowRootAsync<TViewModel, TResult>(viewModelCallback, cancellationToken);
        public Task<(bool success, TResult result)> TryShowRootAsync(Func<TViewModel, CancellationToken, Task> asyncViewModelCallback, CancellationToken cancellationToken = default) => _navigationService.TryShowRootAsync<TViewModel, TResult>(asyncViewModelCallback, cancellationToken);
        public Task<(bool success, TResult result)> TryShowRootAsync(TViewModel viewModel, CancellationToken cancellationToken = default) => _navigationService.TryShowRootAsync<TViewModel, TResult>(viewModel, cancellationToken);

        /// <summary>
        /// Opens after the active dialog, discarding any dialogs that followed it.
        /// </summary>
        public Task<(bool success, TResult result)> TryShowAsync(CancellationToken cancellationToken = default) => _navigationService.TryShowAsync<TViewModel, TResult>(cancellationToken);
        public Task<(bool success, TResult result)> TryShowAsync(Action<TViewModel> viewModelCallback, CancellationToken cancellationToken = default) => _navigationService.TryShowAsync<TViewModel, TResult>(viewModelCallback, cancellationToken);
        public Task<(bool success, TResult result)> TryShowAsync(TViewModel viewModel, CancellationToken cancellationToken = default) => _navigationService.TryShowAsync<TViewModel, TResult>(viewModel, cancellationToken);
        /// <summary>
        /// The callback is awaited before the dialog is activated.
        /// </summary>
        public Task<(bool success, TResult result)> TryShowAsync(Func<TViewModel, CancellationToken, Task> asyncViewModelCallback, CancellationToken cancellationToken = default) => _navigationService.TryShowAsync<TViewModel, TResult>(asyncViewModelCallback, cancellationToken);
    }
}
