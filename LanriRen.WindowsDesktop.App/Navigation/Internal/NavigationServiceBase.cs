/*
 * Tracks the active navigation item and switches items through a cancellable handshake between the
 * old and new view models. A delegate maps each item, or null, to its view model. View models
 * implementing INavigationObserver are asked through ObserverFacade whether they may activate or
 * deactivate, and are told how the switch ended. Each change of the active item raises Navigated
 * through a weak event source. App lifecycle calls are forwarded in turn to each distinct view
 * model implementing IAppObserver among those the derived class reports as alive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using WeakEvent;

namespace LanriRen.WindowsDesktop.App.Navigation.Internal;

internal abstract class NavigationServiceBase<TItem> : IObservableNavigationService, IAppObserver where TItem : class
{
    private readonly WeakEventSource<NavigatedEventArgs> _navigatedEventSource = new();
    /// <summary>
    /// Called with null when no item is active, for example by ActiveViewModel before the first
    /// switch, so it must accept null.
    /// </summary>
    private readonly Func<TItem, object?> _getViewModel;

    public NavigationServiceBase(Func<TItem, object?> getViewModel)
    {
        _getViewModel = getViewModel;
    }

    public event EventHandler<NavigatedEventArgs>? Navigated
    {
        add
        {
            if (value is not null)
                _navigatedEventSource.Subscribe(value);
        }
        remove
        {
            if (value is not null)
                _navigatedEventSource.Unsubscribe(value);
        }
    }

    public object? ActiveViewModel => _getViewModel(ActiveItem);
    /// <summary>
    /// Null until the first successful switch, and changed only through SetActiveItem.
    /// </summary>
    protected TItem? ActiveItem { get; private set; } = null;

    protected abstract IEnumerable<object?> GetAliveViewModels();

    /// <summary>
    /// Order of calls: new.OnActivating(old), old.OnDeactivating(new), switch,
    /// old.OnDeactivated(new), new.OnActivated(old). If either query returns false, the switch is
    /// cancelled before it happens.
    /// </summary>
    protected async Task<bool> TrySetActiveItemAsync(TItem newItem, CancellationToken cancellationToken)
    {
        var onDeactivatingCalled = false;
        var oldItem = ActiveItem;

        var newViewModelObserver = new ObserverFacade(newItem, _getViewModel);
        var lastViewModelObserver = new ObserverFacade(oldItem, _getViewModel);

        // An exception from this call is not caught here and escapes before any cancel hook runs.
        var cancel = !await newViewModelObserver.OnActivatingAsync(oldItem, cancellationToken);

        Exception? exception = null;

        if (!cancel)
            try
            {
                if (await lastViewModelObserver.OnDeactivatingAsync(newItem, cancellationToken))
                {
                    // Records that the old view model agreed; only then does it later receive
                    // OnDeactivationCanceledAsync.
                    onDeactivatingCalled = true;
                    SetActiveItem(newItem);

                    await lastViewModelObserver.OnDeactivatedAsync(newItem, cancellationToken);
                    await newViewModelObserver.OnActivatedAsync(oldItem, cancellationToken);
                }
                else
                {
                    cancel = true;
                }
            }
            catch (Exception ex)
            {
                // A failure after the switch restores the old item and raises Navigated with the
                // exception; that exception is not rethrown, and the cancel hooks get null. A
                // failure before the switch is kept and rethrown after the hooks. Example:
                // OnDeactivatedAsync throws, the active item reverts, and the method returns
                // false.
                if (ActiveItem == newItem)
                    SetActiveItem(oldItem, ex);
                else
                    exception = ex;

                cancel = true;
            }

        if (cancel)
        {
            if (onDeactivatingCalled)
                await lastViewModelObserver.OnDeactivationCanceledAsync(newItem, exception, cancellationToken);

            // The new view model is told of every cancellation, whichever side caused it.
            await newViewModelObserver.OnActivationCanceledAsync(oldItem, exception, cancellationToken);
        }

        if (exception is not null)
            throw exception;

        // True only when the switch happened and every hook after it succeeded.
        return !cancel;
    }

    async Task IAppObserver.OnStartedAsync()
    {
        foreach (var observer in GetAppObservers())
            await observer.OnStartedAsync();
    }

    async Task IAppObserver.OnActivatedAsync()
    {
        foreach (var observer in GetAppObservers())
            await observer.OnActivatedAsync();
    }

    async Task IAppObserver.OnDeactivatedAsync()
    {
        foreach (var observer in GetAppObservers())
            await observer.OnDeactivatedAsync();
    }

    /// <summary>
    /// Once an observer answers false, later observers are not asked, and the result is false.
    /// </summary>
    async Task<bool> IAppObserver.OnClosingAsync(AppClosingReason reason, CancellationToken cancellationToken)
    {
        var canContinue = true;
        foreach (var observer in GetAppObservers())
        {
            if (canContinue)
                canContinue = await observer.OnClosingAsync(reason, cancellationToken);
        }

        return canContinue;
    }

    async Task IAppObserver.OnClosedAsync()
    {
        foreach (var observer in GetAppObservers())
            await observer.OnClosedAsync();
    }

    void IAppObserver.OnExit(int existCode)
    {
        foreach (var observer in GetAppObservers())
            observer.OnExit(existCode);
    }

    /// <summary>
    /// Distinct ensures a view model listed more than once is notified only once per call.
    /// </summary>
    private IEnumerable<IAppObserver> GetAppObservers() => GetAliveViewModels().OfType<IAppObserver>().Distinct();

    private void SetActiveItem(TItem? item, Exception? exception = null)
    {
        // Setting the current item again raises no Navigated event.
        if (ActiveItem == item)
            return;

        ActiveItem = item;
        _navigatedEventSource.Raise(this, new NavigatedEventArgs(_getViewModel(item), exception));
    }

    /// <summary>
    /// Treats a view model that does not implement INavigationObserver as always agreeing: its
    /// queries return true and its notifications complete at once. Hooks receive view models, not
    /// items.
    /// </summary>
    private readonly struct ObserverFacade : INavigationObserver
    {
        private readonly INavigationObserver? _observer;
        private readonly Func<TItem, object?> _getViewModel;

        public ObserverFacade(TItem? item, Func<TItem, object?> getViewModel)
        {
            _observer = getViewModel(item) as INavigationObserver;
            _getViewModel = getViewModel;
        }

        public Task<bool> OnActivatingAsync(TItem? previous, CancellationToken cancellationToken) =>
            _observer?.OnActivatingAsync(_getViewModel(previous), cancellationToken) ?? Task.FromResult(true);

        public Task OnActivatedAsync(TItem? previous, CancellationToken cancellationToken) =>
            _observer?.OnActivatedAsync(_getViewModel(previous), cancellationToken) ?? Task.CompletedTask;

        public Task OnActivationCanceledAsync(TItem? previous, Exception? exception, CancellationToken cancellationToken) =>
            _observer?.OnActivationCanceledAsync(_getViewModel(previous), exception, cancellationToken) ?? Task.CompletedTask;

        public Task<bool> OnDeactivatingAsync(TItem? following, CancellationToken cancellationToken) =>
            _observer?.OnDeactivatingAsync(_getViewModel(following), cancellationToken) ?? Task.FromResult(true);

        public Task OnDeactivatedAsync(TItem? following, CancellationToken cancellationToken) =>
            _observer?.OnDeactivatedAsync(_getViewModel(following), cancellationToken) ?? Task.CompletedTask;

        public Task OnDeactivationCanceledAsync(TItem? following, Exception? exception, CancellationToken cancellationToken) =>
            _observer?.OnDeactivationCanceledAsync(_getViewModel(following), exception, cancellationToken) ?? Task.CompletedTask;
    }
}
