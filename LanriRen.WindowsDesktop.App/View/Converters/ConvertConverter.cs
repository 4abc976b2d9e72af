/*
 * Converts a bound value to the requested type with System.Convert.ChangeType, using the binding
 * culture, and does the same in both directions. ConvertBack receives the source type as
 * targetType, so both calls share one path.
 */
#nullable enable

using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;

namespace LanriRen.WindowsDesktop.App.View.Converters;

[ValueConversion(typeof(object), typeof(object))]
[MarkupExtensionReturnType(typeof(ConvertConverter))]
public sealed class ConvertConverter :
    MarkupExtension,
    IValueConverter
{
    public static ConvertConverter Instance { get; } = new();

    public object Convert(
        object? value,
        Type targetType,
        object? parameter,
        CultureInfo culture)
        => Convert(value, targetType, culture);

    public object ConvertBack(
        object? value,
        Type targetType,
        object? parameter,
        CultureInfo culture)
        => Convert(value, targetType, culture);

    /// <summary>
    /// Null returns null without reaching ChangeType. ChangeType throws InvalidCastException when
    /// the value is not IConvertible and differs from targetType.
    /// </summary>
    private static object? Convert(
        object? value,
        Type targetType,
        CultureInfo culture)
    {
        if (value is null)
            return default;
        return System.Convert.ChangeType(value, targetType, culture);
    }

    public override object ProvideValue(
        IServiceProvider serviceProvider)
        => this;
}
