/*
 * Tests a bound string for null or empty, and inverts the answer when Not is set. It is one-way
 * only.
 */
#nullable enable

using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;
using LanriRen.WindowsDesktop.App.Utils;

namespace LanriRen.WindowsDesktop.App.View.Converters;

[ValueConversion(typeof(string), typeof(bool))]
[MarkupExtensionReturnType(typeof(IsNullOrEmptyConverter))]
public sealed class IsNullOrEmptyConverter :
    MarkupExtension,
    IValueConverter
{
    public bool Not { get; set; }

    /// <summary>
    /// Null is replaced by "" first, so null counts as empty. A value that is not a string gives
    /// false whatever Not says: the int 0 yields false in both modes.
    /// </summary>
    public object Convert(
        object? value,
        Type targetType,
        object? parameter,
        CultureInfo culture)
        => (value ?? "") is not string str
            ? Boxed.Get(false)
            : Boxed.Get(Not
                ? !string.IsNullOrEmpty(str)
                : string.IsNullOrEmpty(str));

    public object ConvertBack(
        object? value,
        Type targetType,
        object? parameter,
        CultureInfo culture)
        => throw new NotSupportedException();

    public override object ProvideValue(IServiceProvider serviceProvider)
        => this;
}
