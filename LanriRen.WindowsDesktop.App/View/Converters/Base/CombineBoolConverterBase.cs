/*
 * Base for XAML multi-binding converters that fold all bound booleans with the Combine a subclass
 * provides. It returns itself from ProvideValue, so it can be written inline in markup.
 */
#nullable enable

using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using System.Windows.Markup;
using LanriRen.WindowsDesktop.App.Utils;

namespace LanriRen.WindowsDesktop.App.View.Converters.Base;

/// <summary>
/// Combines all bound booleans, from the first to the last, into one.
/// </summary>
public abstract class CombineBoolConverterBase :
    MarkupExtension,
    IMultiValueConverter
{
    /// <summary>
    /// An empty array or any non-bool value gives Binding.DoNothing, and the length check keeps
    /// Aggregate from throwing on empty input. For example, with an AND Combine, [true, false,
    /// true] folds to false.
    /// </summary>
    public object Convert(
        object?[] values,
        Type targetType,
        object? parameter,
        CultureInfo culture)
        => values.Length > 0 && values.All(value => value is bool)
            ? Boxed.Get(values.Cast<bool>().Aggregate(Combine))
            : Binding.DoNothing;

    public object[] ConvertBack(
        object? value,
        Type[] targetTypes,
        object? parameter,
        CultureInfo culture)
        => throw new NotSupportedException();

    public override object ProvideValue(
        IServiceProvider serviceProvider)
        => this;

    protected abstract bool Combine(
        bool value1,
        bool value2);
}
