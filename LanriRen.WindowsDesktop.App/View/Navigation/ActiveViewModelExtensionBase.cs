/*
 * Markup extensions built on this class produce a one-way binding to a property of a proxy object
 * that the subclass picks for the element being loaded.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace LanriRen.WindowsDesktop.App.View.Navigation;

public abstract class ActiveViewModelExtensionBase : MarkupExtension
{
    /// <summary>
    /// Private protected, so only subclasses in this assembly can derive from it.
    /// </summary>
    private protected ActiveViewModelExtensionBase()
    {
    }

    protected abstract (DependencyObject, string) GetProxy(FrameworkElement element);

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        (DependencyObject classInstance, string propertyName) = GetProxy(serviceProvider);

        var binding = new Binding()
        {
            Source = classInstance,
            Mode = BindingMode.OneWay,
            BindsDirectlyToSource = true,
            Path = new PropertyPath(propertyName)
        };

        return binding.ProvideValue(serviceProvider);
    }

    private (DependencyObject, string) GetProxy(IServiceProvider serviceProvider)
    {
        // Prefers the root of the XAML being loaded and falls back to the element receiving the
        // value; if neither is a FrameworkElement, ProvideValue throws.
        FrameworkElement owner = serviceProvider.GetRootObjectProvider().RootObject as FrameworkElement
            ?? serviceProvider.GetProvideValueTarget().TargetObject as FrameworkElement
            ?? throw new InvalidOperationException("Cannot find a framework element to bind active view model");

        return GetProxy(owner);
    }
}
