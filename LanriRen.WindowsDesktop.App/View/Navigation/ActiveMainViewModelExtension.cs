/*
 * Markup extension that binds to the active main view model through the main proxy stored on the
 * element's top-most logical ancestor.
 */
using System.Windows;
using LanriRen.WindowsDesktop.App.Navigation;
using LanriRen.WindowsDesktop.App.View.Navigation.Proxies;

namespace LanriRen.WindowsDesktop.App.View.Navigation;

public sealed class ActiveMainViewModelExtension : ActiveViewModelExtensionBase
{
    protected override (DependencyObject, string) GetProxy(FrameworkElement element)
    {
        ActiveMainViewModelProxy instance = ActiveMainViewModelProxy.GetInstance(element);
        return (instance, ActiveMainViewModelProxy.ValueProperty.Name);
    }
}
