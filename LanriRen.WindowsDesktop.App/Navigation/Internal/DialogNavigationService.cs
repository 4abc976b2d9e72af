/*
 * Keeps open dialogs as a doubly linked chain of DialogNode entries, one of which is the active
 * dialog held by the base class, and shows, browses and discards them. Each show path gets a view
 * model, either built from the service provider or given by the caller, and may run a setup
 * callback on it. It then goes through CoreShowAsync, which links a new node after the active one,
 * asks the base to activate it, and awaits the view model's Task until the dialog ends. Showing a
 * dialog from the middle of the chain disposes everything after that point, like forward history.
 * Navigation calls take the caller's current view model and do nothing unless it is null or the
 * active one.
 */
using LanriRen.WindowsDesktop.App.ViewModels.Dialogs;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace LanriRen.WindowsDesktop.App.Navigation.Internal
{
    internal sealed partial class DialogNavigationService : NavigationServiceBase<DialogNavigationService.DialogNode>, IDialogNavigationService
    {
        /// <summary>
        /// Node of the dialog chain. Previous is fixed at construction, while Following is
        /// reassigned when a later dialog is shown or the tail is dropped.
        /// </summary>
        public sealed class DialogNode
        {
            public object ViewModel { get; }
            public DialogNode Previous { get; }
            public DialogNode Following { get; set; }

            /// <summary>
            /// Passing a following view model builds a second node whose Previous is this node, so
            /// new DialogNode(a, x, y) yields x→y with both links set; a itself is not linked
            /// forward here.
            /// </summary>
            public DialogNode(DialogNode previous, object viewModel, object following = null)
            {
                (ViewModel, Previous, Following) = (viewModel, previous, following == null ? null : new DialogNode(this, following));
            }
        }

        /// <summary>
        /// Handed to the base constructor; maps a node to its view model, and a null node (nothing
        /// active) to null.
        /// </summary>
        private static readonly Func<DialogNode, object> _getViewModel = x => x?.ViewModel;

        // ViewModel pre-related-data preparation uses Dependency-Injection
        private readonly IServiceProvider _serviceProvider;

        public DialogNavigationService(IServiceProvider serviceProvider)
            : base(_getViewModel)
        {
            _serviceProvider = serviceProvider;
        }

        // Root display ----

        public Task<(bool success, TResult result)> TryShowRootAsync<TViewModel, TResult>(CancellationToken cancellationToken = default)
            where TViewModel : class, IDialogViewModel<TResult>
        {
            // A root dialog may open only when no dialog is active; otherwise the call returns a
            // completed (false, default) without creating a view model or running any callback.
            return ActiveItem == null
                ? TryShowAsync<TViewModel, TResult>(cancellationToken)
                : Task.FromResult<(bool, TResult)>((false, default));
        }

        public Task<(bool success, TResult result)> TryShowRootAsync<TViewModel, TResult>(Action<TViewModel> viewModelCallback, CancellationToken cancellationToken = default)
            where TViewModel : class, IDialogViewModel<TResult>
        {
            return ActiveItem == null
                ? TryShowAsync<TViewModel, TResult>(viewModelCallback, cancellationToken)
                : Task.FromResult<(bool, TResult)>((false, default));
        }

        public Task<(bool success, TResult result)> TryShowRootAsync<TViewModel, TResult>(Func<TViewModel, CancellationToken, Task> asyncViewModelCallback, CancellationToken cancellationToken = default)
            where TViewModel : class, IDialogViewModel<TResult>
        {
            return ActiveItem == null
                ? TryShowAsync<TViewModel, TResult>(asyncViewModelCallback, cancellationToken)
                : Task.FromResult<(bool, TResult)>((false, default));
        }

        public Task<(bool success, TResult result)> TryShowRootAsync<TViewModel, TResult>(TViewModel viewModel, CancellationToken cancellationToken = default)
            where TViewModel : class, IDialogViewModel<TResult>
        {
            // When refused, the caller's instance is neither shown nor disposed.
            return ActiveItem == null
                ? TryShowAsync<TViewModel, TResult>(viewModel, cancellationToken)
                : Task.FromResult<(bool, TResult)>((false, default));
        }


        // ViewModel-related-data pre-preparation display ----

        public Task<(bool success, TResult result)> TryShowAsync<TViewModel, TResult>(CancellationToken cancellationToken = default)
            where TViewModel : class, IDialogViewModel<TResult>
        {
            // The cast picks the synchronous-callback overload, since a bare null would match
            // several overloads.
            return TryShowAsync<TViewModel, TResult>((Action<TViewModel>)null, cancellationToken);
        }

        public async Task<(bool success, TResult result)> TryShowAsync<TViewModel, TResult>(Action<TViewModel> viewModelCallback, CancellationToken cancellationToken = default)
            where TViewModel : class, IDialogViewModel<TResult>
        {
            // Because this method is async, a cancellation thrown while preparing surfaces through
            // the returned task rather than from the call itself.
            TViewModel viewModel = PrepareViewModel(viewModelCallback, cancellationToken);
            return await TryShowAsync<TViewModel, TResult>(viewModel, cancellationToken);
        }

        public async Task<(bool success, TResult result)> TryShowAsync<TViewModel, TResult>(Func<TViewModel, CancellationToken, Task> asyncViewModelCallback, CancellationToken cancellationToken = default)
            where TViewModel : class, IDialogViewModel<TResult>
        {
            // The view model is shown only after the async callback completes, so its data is
            // loaded before activation.
            TViewModel viewModel = await PrepareViewModelAsync(asyncViewModelCallback, cancellationToken);
            return await TryShowAsync<TViewModel, TResult>(viewModel, cancellationToken);
        }

        public Task<(bool success, TResult result)> TryShowAsync<TViewModel, TResult>(TViewModel viewModel, CancellationToken cancellationToken = default)
            where TViewModel : class, IDialogViewModel<TResult>
        {
            // The cached delegate turns completion of the view model's Task into (true, result); a
            // refused activation makes CoreShowAsync return default, which here is (false,
            // default).
            return CoreShowAsync(viewModel, GetDialogTaskFunc<TViewModel, TResult>.Instance, cancellationToken);
        }


        // Root display ----

        public Task<TViewModel> TryShowRootAsync<TViewModel>(CancellationToken cancellationToken = default)
            where TViewModel : class, IDialogViewModel
        {
            // Variant without a result: a refused root show yields a completed task with null.
            return ActiveItem == null
                ? TryShowAsync<TViewModel>(cancellationToken)
                : Task.FromResult<TViewModel>(default);
        }

        public Task<TViewModel> TryShowRootAsync<TViewModel>(Action<TViewModel> viewModelCallback, CancellationToken cancellationToken = default)
            where TViewModel : class, IDialogViewModel
        {
            return ActiveItem == null
                ? TryShowAsync(viewModelCallback, cancellationToken)
                : Task.FromResult<TViewModel>(default);
        }

        public Task<TViewModel> TryShowRootAsync<TViewModel>(Func<TViewModel, CancellationToken, Task> asyncViewModelCallback, CancellationToken cancellationToken = default)
            where TViewModel : class, IDialogViewModel
        {
            return ActiveItem == null
                ? TryShowAsync(asyncViewModelCallback, cancellationToken)
                : Task.FromResult<TViewModel>(default);
        }

        public Task<TViewModel> TryShowRootAsync<TViewModel>(TViewModel viewModel, CancellationToken cancellationToken = default)
            where TViewModel : class, IDialogViewModel
        {
            return ActiveItem == null
                ? TryShowAsync(viewModel, cancellationToken)
                : Task.FromResult<TViewModel>(default);
        }


        // ViewModel-related-data pre-preparation display ----

        public Task<TViewModel> TryShowAsync<TViewModel>(CancellationToken cancellationToken = default)
            where TViewModel : class, IDialogViewModel
        {
            return TryShowAsync<TViewModel>((Action<TViewModel>)null, cancellationToken);
        }

        public async Task<TViewModel> TryShowAsync<TViewModel>(Action<TViewModel> viewModelCallback, CancellationToken cancellationToken = default)
            where TViewModel : class, IDialogViewModel
        {
            TViewModel viewModel = PrepareViewModel(viewModelCallback, cancellationToken);
            return await TryShowAsync<TViewModel>(viewModel, cancellationToken);
        }

        public async Task<TViewModel> TryShowAsync<TViewModel>(Func<TViewModel, CancellationToken, Task> asyncViewModelCallback, CancellationToken cancellationToken = default)
            where TViewModel : class, IDialogViewModel
        {
            TViewModel viewModel = await PrepareViewModelAsync(asyncViewModelCallback, cancellationToken);
            return await TryShowAsync<TViewModel>(viewModel, cancellationToken);
        }

        public Task<TViewModel> TryShowAsync<TViewModel>(TViewModel viewModel, CancellationToken cancellationToken)
            where TViewModel : class, IDialogViewModel
        {
            // Resolves to the view model itself when the dialog finishes, or to null when the base
            // refuses activation.
            return CoreShowAsync(viewModel, GetDialogTaskFunc<TViewModel>.Instance, cancellationToken);
        }


        // Dialog dropping ----

        public async Task<bool> TryDropToMainAsync(object currentViewModel, CancellationToken cancellationToken = default)
        {
            // A null currentViewModel skips the ownership check; any other value must be the
            // active dialog's view model.
            if (!ShouldAllowNavigation(currentViewModel)) { return false; }

            // Captured before deactivating, because afterwards ActiveItem is null and the chain
            // could no longer be reached.
            DialogNode lastNode = ActiveItem;

            bool success = await TrySetActiveItemAsync(null, cancellationToken);

            if (success)
            {
                // Walks back to the first node so disposal covers the whole chain, including nodes
                // after the active one; with A→B→C and B active, A, B and C are all disposed.
                while (lastNode?.Previous != null) { lastNode = lastNode.Previous; }
                await DisposeNodeAndFollowingAsync(lastNode);
            }

            return success;
        }


        // Dialog browsing ----

        public async Task<bool> TryShowPreviousAsync(object currentViewModel, CancellationToken cancellationToken = default)
        {
            if (!ShouldAllowNavigation(currentViewModel)) { return false; }
            // Returns false without calling the base when nothing is active or the active dialog
            // is the first; the chain itself is not altered.
            return ActiveItem?.Previous != null && await TrySetActiveItemAsync(ActiveItem?.Previous, cancellationToken);
        }

        public async Task<bool> TryShowFollowingAsync(object currentViewModel, CancellationToken cancellationToken = default)
        {
            if (!ShouldAllowNavigation(currentViewModel)) { return false; }
            // Moving forward reuses the existing following node and its view model, which going
            // back did not dispose.
            return ActiveItem?.Following != null && await TrySetActiveItemAsync(ActiveItem?.Following, cancellationToken);
        }

        public async Task<bool> TryDropBackAsync(object currentViewModel, CancellationToken cancellationToken = default)
        {
            // With a previous dialog, moves back to it and then disposes the dialog just left and
            // everything after it; if TryShowPreviousAsync returns false, closes all dialogs
            // instead. Inner calls pass null because ownership was checked here. Example: A→B with
            // B active ends with A active and B disposed; A alone ends with no dialog and A
            // disposed.
            return ShouldAllowNavigation(currentViewModel)
                ? await TryShowPreviousAsync(null, cancellationToken)
                    ? await TryDropFollowingAsync(null, cancellationToken)
                    : await TryDropToMainAsync(null, cancellationToken)
                : false;
        }

        public async Task<bool> TryDropFollowingAsync(object currentViewModel, CancellationToken cancellationToken = default)
        {
            if (!ShouldAllowNavigation(currentViewModel)) { return false; }

            // Only nodes after the active one are removed; the active dialog stays shown and the
            // base is not called.
            if (ActiveItem?.Following != null)
            {
                DialogNode oldFollowing = ActiveItem.Following;
                // Unlinked before disposing, so the chain never points at view models that are
                // being disposed during the awaits.
                ActiveItem.Following = null;
                await DisposeNodeAndFollowingAsync(oldFollowing);

                return true;
            }
            else
            {
                return false;
            }
        }


        // Inner methods ----

        private TViewModel PrepareViewModel<TViewModel>(Action<TViewModel> viewModelCallback, CancellationToken cancellationToken)
             where TViewModel : class
        {
            // Checked before creation so a cancelled request builds no view model.
            cancellationToken.ThrowIfCancellationRequested();

            // Returns the provider's registered service if there is one, otherwise constructs
            // TViewModel with constructor arguments taken from the provider.
            TViewModel viewModel = ActivatorUtilities.GetServiceOrCreateInstance<TViewModel>(_serviceProvider);
            viewModelCallback?.Invoke(viewModel);

            return viewModel;
        }

        private async Task<TViewModel> PrepareViewModelAsync<TViewModel>(Func<TViewModel, CancellationToken, Task> asyncViewModelCallback, CancellationToken cancellationToken)
                where TViewModel : class
        {
            cancellationToken.ThrowIfCancellationRequested();

            TViewModel viewModel = ActivatorUtilities.GetServiceOrCreateInstance<TViewModel>(_serviceProvider);

            if (asyncViewModelCallback != null)
            {
                // Checked again just before the callback; the token is also passed in so the
                // callback can stop its own work.
                cancellationToken.ThrowIfCancellationRequested();
                await asyncViewModelCallback.Invoke(viewModel, cancellationToken);
            }

            return viewModel;
        }

        private async Task<TResult> CoreShowAsync<TViewModel, TResult>(TViewModel viewModel, Func<TViewModel, Task<TResult>> getDialogTask, CancellationToken cancellationToken = default)
            where TViewModel : class, IDialogViewModelBase
        {
            DialogNode oldNode = ActiveItem;
            // The new node points back at the active one, but the active node's Following is
            // changed only after activation succeeds, so a refused show leaves the chain as it
            // was.
            DialogNode newNode = new DialogNode(oldNode, viewModel);

            // default is null for view-model results and (false, default) for tuple results.
            if (!await TrySetActiveItemAsync(newNode, cancellationToken)) { return default; }

            // NOTE: following nodes and its view-models should be disposed before making new association
            await DisposeNodeAndFollowingAsync(oldNode?.Following);
            // With no active dialog the new node starts a fresh chain. Example: A→B→C with B
            // active after going back, showing D disposes C and yields A→B→D.
            if (oldNode != null) { oldNode.Following = newNode; }

            // While the dialog is open, cancelling the token calls the view model's CancelAsync;
            // disposing the registration when the dialog ends stops later cancellations from
            // reaching it.
            using (cancellationToken.Register(async () => await viewModel.CancelAsync()))
            {
                return await getDialogTask.Invoke(viewModel);
            }
        }

        /// <summary>
        /// Walks forward from node through Following, disposing each view model once; a null node
        /// does nothing, and nodes are not unlinked here.
        /// </summary>
        private static async Task DisposeNodeAndFollowingAsync(DialogNode node)
        {
            while (node != null)
            {
                // A view model implementing both interfaces is skipped here and disposed only
                // asynchronously by the next line.
                if (node.ViewModel is IDisposable disposable and not IAsyncDisposable) { disposable.Dispose(); }
                if (node.ViewModel is IAsyncDisposable asyncDisposable) { await asyncDisposable.DisposeAsync(); }
                node = node.Following;
            }
        }

        private bool ShouldAllowNavigation(object currentViewModel)
        {
            // Reference comparison, since both operands are typed object.
            return currentViewModel == null || ActiveItem?.ViewModel == currentViewModel;
        }

        protected override IEnumerable<object> GetAliveViewModels()
        {
            DialogNode node = ActiveItem;
            // Rewinds to the first node so the enumeration covers dialogs both before and after
            // the active one, in chain order; with nothing active it yields nothing.
            while (node?.Previous != null) { node = node?.Previous; }
            while (node != null)
            {
                yield return node.ViewModel;
                node = node.Following;
            }
        }
    }
}
