/*
 * Returns a two-way binding to LocalizationContext.CurrentCulture, so a control that writes the
 * value, such as a selector, changes the culture through the context.
 */
#nullable enable

using System;
using System.Windows.Data;
using System.Windows.Markup;

namespace LanriRen.WindowsDesktop.App.View.Localization;

[MarkupExtensionReturnType(typeof(BindingExpression))]
public sealed class CurrentCultureExtension :
    MarkupExtension
{
    /// <summary>
    /// Source is null when Instance cannot yet be created.
    /// </summary>
    public override object ProvideValue(
        IServiceProvider serviceProvider)
        => new Binding
        {
            Mode = BindingMode.TwoWay,
            Source = LocalizationContext.Instance,
            Path = new("(0)", LocalizationContext.CurrentCultureProperty),
        }.ProvideValue(serviceProvider);
}
