/*
 * Markup extension that resolves a view model from whatever it was given. A Type becomes a
 * registered service or a new instance from ActivatorUtilities, or null before the service locator
 * is set. A ViewModel becomes a one-way binding to its Instance, so the target follows each
 * rebuild. Anything else is returned unchanged, and a null argument throws at construction.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using Microsoft.Extensions.DependencyInjection;

namespace LanriRen.WindowsDesktop.App.View.Utils;

public sealed class ViewModelExtension(object typeOrViewModel) : MarkupExtension
{
    private readonly object _typeOrViewModel = typeOrViewModel ?? throw new ArgumentNullException(nameof(typeOrViewModel));

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        // If a type, use service provider directly.
        if (_typeOrViewModel is Type type)
        {
            return ViewServiceLocator.Services != null
                ? ActivatorUtilities.GetServiceOrCreateInstance(ViewServiceLocator.Services, type)
                : null;
        }

        // If a ViewModel, link instance property.
        if (_typeOrViewModel is ViewModel viewModel)
        {
            var binding = new Binding()
            {
                Mode = BindingMode.OneWay,
                Source = viewModel,
                Path = new PropertyPath("(0)", ViewModel.InstanceProperty)
            };

            return binding.ProvideValue(serviceProvider);
        }

        // Fallback of other
        return _typeOrViewModel;
    }
}
