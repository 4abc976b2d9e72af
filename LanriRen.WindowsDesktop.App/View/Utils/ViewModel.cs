/*
 * Describes a view model in XAML by its Type and a list of parameters, and keeps a freshly built
 * instance in the read-only Instance property. Changing Type or the parameter collection calls
 * ReCreateViewModel. That method takes a registered service of that type from the service locator,
 * or else builds one with ActivatorUtilities, passing positional parameters to the constructor. It
 * then assigns named parameters to public properties.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Markup;
using Microsoft.Extensions.DependencyInjection;

namespace LanriRen.WindowsDesktop.App.View.Utils;

[ContentProperty(nameof(Parameters))]
public sealed class ViewModel : DependencyObject
{
    public static readonly DependencyProperty TypeProperty = DependencyProperty.Register(nameof(Type), typeof(Type), typeof(ViewModel), new PropertyMetadata(OnSettingsChanged));
    private static readonly DependencyPropertyKey ParametersPropertyKey = DependencyProperty.RegisterReadOnly(nameof(Parameters), typeof(ViewModelParameterCollection), typeof(ViewModel), new PropertyMetadata());
    public static readonly DependencyProperty ParametersProperty = ParametersPropertyKey.DependencyProperty;
    public static readonly DependencyPropertyKey InstancePropertyKey = DependencyProperty.RegisterReadOnly(nameof(Instance), typeof(object), typeof(ViewModel), new PropertyMetadata());
    public static readonly DependencyProperty InstanceProperty = InstancePropertyKey.DependencyProperty;

    private static void OnSettingsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ViewModel viewModel)
        {
            viewModel.ReCreateViewModel();
        }
    }

    public Type Type
    {
        get => GetValue(TypeProperty) as Type;
        set => SetValue(TypeProperty, value);
    }

    public ViewModelParameterCollection Parameters { get => (ViewModelParameterCollection)GetValue(ParametersProperty); private set => SetValue(ParametersPropertyKey, value); }

    public object Instance { get => GetValue(InstanceProperty); private set => SetValue(InstancePropertyKey, value); }

    public ViewModel()
    {
        Parameters = new ViewModelParameterCollection(this);
    }

    /// <summary>
    /// Runs on every change, so a XAML element that sets Type and adds two parameters tries to
    /// build three instances and keeps only the last; changing a parameter's Value afterwards does
    /// not rebuild.
    /// </summary>
    internal void ReCreateViewModel()
    {
        Instance = CreateViewModel();
    }

    private object CreateViewModel()
    {
        if (ViewServiceLocator.Services is not IServiceProvider services)
        {
            return null;
        }

        object viewModel = CoreCreateViewModel(services);

        if (viewModel == null)
        {
            return null;
        }

        // Property parameters are applied after construction and converted to the property's type
        // unless the parameter sets its own Type; a name not found on Type is skipped.
        foreach (ViewModelParameter parameter in Parameters)
        {
            if (parameter is { Property: string propertyName })
            {
                System.Reflection.PropertyInfo propertyInfo = Type?.GetProperty(propertyName);

                if (propertyInfo != null)
                {
                    object value = parameter.GetConvertedValue(propertyInfo.PropertyType);
                    propertyInfo.SetValue(viewModel, value);
                }
            }
        }

        return viewModel;
    }

    private object CoreCreateViewModel(IServiceProvider services)
    {
        if (Type == null)
        {
            return null;
        }

        // A registered service is returned as is, and property parameters are still written onto
        // that same instance.
        object instance = services.GetService(Type);

        if (instance != null)
        {
            return instance;
        }

        List<object> available = [];

        foreach (ViewModelParameter parameter in Parameters)
        {
            // Parameters without a Property become extra constructor arguments in collection
            // order; those that convert to null are dropped.
            if (parameter is { Property: null } && parameter.GetConvertedValue() is not null)
            {
                available.Add(parameter.GetConvertedValue());
            }
        }

        try
        {
            // ActivatorUtilities matches a constructor to these arguments and resolves the
            // remaining ones from services.
            return available.Count == 0
                ? ActivatorUtilities.CreateInstance(services, Type)
                : ActivatorUtilities.CreateInstance(services, Type, [.. available]);
        }
        catch (InvalidOperationException)
        {
            // In case of auto-generated type, we cannot found a matching constructor given current available services.
            return null;
        }
    }
}
