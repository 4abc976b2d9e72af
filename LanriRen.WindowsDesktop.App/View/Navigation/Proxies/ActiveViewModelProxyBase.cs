/*
 * Keeps one proxy per top-most element of a logical tree and mirrors the active view model of a
 * navigation service into its read-only Value. GetInstance walks up to that top element, reuses
 * the proxy stored there in an attached read-only property or creates one, and SetOwner subscribes
 * the proxy to the service's Navigated event. The subscription is renewed on the owner's Loaded
 * event and dropped on Unloaded, so Value tracks navigation only while the owner is loaded.
 */
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using LanriRen.WindowsDesktop.App.Navigation;

namespace LanriRen.WindowsDesktop.App.View.Navigation.Proxies;

internal abstract class ActiveViewModelProxyBase<TProxy, TNavigationService> : DependencyObject where TProxy : ActiveViewModelProxyBase<TProxy, TNavigationService>, new() where TNavigationService : class, IObservableNavigationService
{
    private static readonly DependencyPropertyKey _instancePropertyKey = DependencyProperty.RegisterAttachedReadOnly("Instance", typeof(TProxy), typeof(ActiveViewModelProxyBase<TProxy, TNavigationService>), new PropertyMetadata());

    private static readonly DependencyPropertyKey _valuePropertyKey = DependencyProperty.RegisterReadOnly("Value", typeof(object), typeof(ActiveViewModelProxyBase<TProxy, TNavigationService>), new PropertyMetadata());
    public static readonly DependencyProperty InstanceProperty = _instancePropertyKey.DependencyProperty;
    public static readonly DependencyProperty ValueProperty = _valuePropertyKey.DependencyProperty;
    private FrameworkElement _owner;

    public static TProxy GetInstance(FrameworkElement owner)
    {
        // Parent is the logical parent, so every element under the same root shares one proxy and
        // one Value.
        owner = GetFirstParent(owner);

        if (owner.GetValue(InstanceProperty) is not TProxy proxy)
        {
            proxy = new TProxy();
            proxy.SetOwner(owner);
            owner.SetValue(_instancePropertyKey, proxy);
        }

        return proxy;
    }

    private static FrameworkElement GetFirstParent(FrameworkElement owner)
    {
        while (owner.Parent is FrameworkElement frameworkElement)
        {
            owner = frameworkElement;
        }

        return owner;
    }

    public object Value { get => GetValue(ValueProperty); private set => SetValue(_valuePropertyKey, value); }

    private void SetOwner(FrameworkElement owner)
    {
        if (_owner != null && TrySetNavigatedHandler(_owner, add: false))
        {
            _owner.Loaded -= onOwnerLoaded;
            _owner.Unloaded -= onOwnerUnloaded;
        }

        _owner = owner;

        // Loaded and Unloaded are hooked only when the service resolves; without a service locator
        // or a registered service, the proxy never follows navigation and Value stays null.
        if (_owner != null && TrySetNavigatedHandler(_owner, add: true))
        {
            _owner.Loaded += onOwnerLoaded;
            _owner.Unloaded += onOwnerUnloaded;
        }

        void onOwnerLoaded(object sender, RoutedEventArgs e)
        {
            TrySetNavigatedHandler(sender as DependencyObject, add: true);
        }

        void onOwnerUnloaded(object sender, RoutedEventArgs e)
        {
            TrySetNavigatedHandler(sender as DependencyObject, add: false);
        }
    }

    private bool TrySetNavigatedHandler(DependencyObject owner, bool add)
    {
        if (owner == null)
        {
            return false;
        }

        TNavigationService nav;

        if ((nav = ViewServiceLocator.Services?.GetService<TNavigationService>()) != null)
        {
            if (add)
            {
                // Removing before adding keeps a single handler. SetOwner subscribes first, and
                // the owner's Loaded event calls this again; without the removal, each navigation
                // would set Value twice.
                nav.Navigated -= OnNavigated;
                nav.Navigated += OnNavigated;
            }
            else
            {
                nav.Navigated -= OnNavigated;
            }
        }

        return nav != null;
    }

    private void OnNavigated(object sender, NavigatedEventArgs e) => Value = e.ActiveViewModel;
}
