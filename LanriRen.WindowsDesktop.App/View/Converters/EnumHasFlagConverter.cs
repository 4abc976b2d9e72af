/*
 * Reports whether a bound enum value has every bit of the enum given as ConverterParameter. It is
 * one-way only, and ConvertBack throws.
 */
#nullable enable

using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;
using LanriRen.WindowsDesktop.App.Utils;

namespace LanriRen.WindowsDesktop.App.View.Converters;

[ValueConversion(typeof(Enum), typeof(bool), ParameterType = typeof(Enum))]
public sealed class EnumHasFlagConverter :
    MarkupExtension,
    IValueConverter
{
    public static EnumHasFlagConverter Instance { get; } = new();

    public object Convert(
        object? value,
        Type targetType,
        object? parameter,
        CultureInfo culture)
    {
        // A value or parameter that is not an enum returns false, and so do enums of different
        // types. The type check matters because Enum.HasFlag throws ArgumentException on
        // mismatched types.
        if (value is not Enum enumValue)
            return false;

        if (parameter is not Enum flags)
            return false;

        if (enumValue.GetType() != flags.GetType())
            return false;

        // For example, value Read|Write with parameter Write gives true, and a parameter whose
        // value is 0 always gives true.
        return Boxed.Get(enumValue.HasFlag(flags));
    }

    public object ConvertBack(
        object? value,
        Type targetType,
        object? parameter,
        CultureInfo culture)
        => throw new NotSupportedException();

    public override object ProvideValue(
        IServiceProvider serviceProvider)
        => this;
}
