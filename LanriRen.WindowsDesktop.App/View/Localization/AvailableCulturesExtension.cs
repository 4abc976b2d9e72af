/*
 * Returns a one-way binding to LocalizationContext.AvailableCultures, so markup receives the
 * culture list and later replacements of it.
 */
#nullable enable

using System;
using System.Windows.Data;
using System.Windows.Markup;

namespace LanriRen.WindowsDesktop.App.View.Localization;

[MarkupExtensionReturnType(typeof(BindingExpression))]
public sealed class AvailableCulturesExtension :
    MarkupExtension
{
    /// <summary>
    /// The path names the DependencyProperty through "(0)". Binding.ProvideValue returns a
    /// BindingExpression on a dependency property and the Binding itself elsewhere.
    /// </summary>
    public override object ProvideValue(
        IServiceProvider serviceProvider)
        => new Binding
        {
            Mode = BindingMode.OneWay,
            Source = LocalizationContext.Instance,
            Path = new("(0)", LocalizationContext.AvailableCulturesProperty),
        }.ProvideValue(serviceProvider);
}
