/*
 * Tests equality with the static object.Equals. It compares either one bound value with
 * ConverterParameter or all values of a multi-binding. Both ConvertBack overloads throw.
 */
#nullable enable

using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;
using LanriRen.WindowsDesktop.App.Utils;

namespace LanriRen.WindowsDesktop.App.View.Converters;

[MarkupExtensionReturnType(typeof(EqualsConverter))]
[ValueConversion(typeof(object), typeof(bool), ParameterType = typeof(object))]
public sealed class EqualsConverter :
    MarkupExtension,
    IMultiValueConverter,
    IValueConverter
{
    public static EqualsConverter Instance { get; } = new();

    /// <summary>
    /// Equals resolves to the static object.Equals, so two nulls are equal and otherwise the first
    /// argument's Equals override decides. Boxed 1 and a parameter string "1" are not equal.
    /// </summary>
    public object Convert(
        object? value,
        Type targetType,
        object? parameter,
        CultureInfo culture)
        => Equals(value, parameter);

    public object Convert(
        object?[] values,
        Type targetType,
        object? parameter,
        CultureInfo culture)
    {
        // An empty list counts as not equal, and a single value counts as equal.
        if (values.Length == 0)
            return Boxed.Get(false);

        if (values.Length == 1)
            return Boxed.Get(true);

        // Each later value is compared with values[0]. For [1, 1, 2] the loop fails at i = 2 and
        // returns false.
        object? previousValue = values[0];
        for (int i = 1; i < values.Length; ++i)
        {
            object? value = values[i];
            if (!Equals(previousValue, value))
                return Boxed.Get(false);
        }

        return Boxed.Get(true);
    }

    public object ConvertBack(
        object? value,
        Type targetType,
        object? parameter,
        CultureInfo culture)
        => throw new NotSupportedException();

    public object[] ConvertBack(
        object? value,
        Type[] targetTypes,
        object? parameter,
        CultureInfo culture)
        => throw new NotSupportedException();

    public override object ProvideValue(IServiceProvider serviceProvider)
        => this;
}
