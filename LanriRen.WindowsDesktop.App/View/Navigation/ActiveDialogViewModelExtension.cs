/*
 * Markup extension that binds to the active dialog view model through the dialog proxy stored on
 * the element's top-most logical ancestor.
 */
using System.Windows;
using LanriRen.WindowsDesktop.App.Navigation;
using LanriRen.WindowsDesktop.App.View.Navigation.Proxies;

namespace LanriRen.WindowsDesktop.App.View.Navigation;

public sealed class ActiveDialogViewModelExtension : ActiveViewModelExtensionBase
{
    protected override (DependencyObject, string) GetProxy(FrameworkElement element)
    {
        ActiveDialogViewModelProxy instance = ActiveDialogViewModelProxy.GetInstance(element);
        return (instance, ActiveDialogViewModelProxy.ValueProperty.Name);
    }
}
