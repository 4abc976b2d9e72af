/*
 * Turns any value into a bool that says whether it is null, or, with Not set, whether it is not
 * null. The two static instances preset both modes, so markup can reference them without setting
 * Not.
 */
#nullable enable

using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;
using LanriRen.WindowsDesktop.App.Utils;

namespace LanriRen.WindowsDesktop.App.View.Converters;

[ValueConversion(typeof(object), typeof(bool))]
[MarkupExtensionReturnType(typeof(IsNullConverter))]
public sealed class IsNullConverter :
    MarkupExtension,
    IValueConverter
{
    public static IsNullConverter IsNull { get; } = new();
    public static IsNullConverter IsNotNull { get; } = new() { Not = true };

    public bool Not { get; set; }

    /// <summary>
    /// Only a real null counts: an empty string or 0 gives false here, or true when Not is set.
    /// </summary>
    public object Convert(
        object? value,
        Type targetType,
        object? parameter,
        CultureInfo culture)
        => Boxed.Get(Not
            ? value is not null
            : value is null);

    public object ConvertBack(
        object? value,
        Type targetType,
        object? parameter,
        CultureInfo culture)
        => throw new NotSupportedException();

    public override object ProvideValue(IServiceProvider serviceProvider)
        => this;
}
