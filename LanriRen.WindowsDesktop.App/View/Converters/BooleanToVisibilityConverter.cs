/*
 * Maps a bool to one of two Visibility values that can be set, and maps back by comparing with the
 * True setting. ProvideValue returns the instance itself, so it can be used inline in markup.
 */
#nullable enable

using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using LanriRen.WindowsDesktop.App.Utils;

namespace LanriRen.WindowsDesktop.App.View.Converters;

[ValueConversion(typeof(bool), typeof(Visibility))]
[MarkupExtensionReturnType(typeof(BooleanToVisibilityConverter))]
public sealed class BooleanToVisibilityConverter :
    MarkupExtension,
    IValueConverter
{
    public Visibility True { get; set; } = Visibility.Visible;
    public Visibility False { get; set; } = Visibility.Collapsed;

    /// <summary>
    /// Any value that is not a bool, null included, returns Binding.DoNothing, so the target keeps
    /// its current value.
    /// </summary>
    public object Convert(
        object? value,
        Type targetType,
        object? parameter,
        CultureInfo culture)
        => value is bool b
            ? Boxed.Get(b
                ? True
                : False)
            : Binding.DoNothing;

    /// <summary>
    /// Any Visibility other than True, and any value that is not a Visibility, reads back as false.
    /// If True and False are set to the same value, that value maps back to true.
    /// </summary>
    public object ConvertBack(
        object? value,
        Type targetType,
        object? parameter,
        CultureInfo culture)
        => (value is Visibility visibility) && (visibility == True)
            ? Boxed.Boolean.True
            : Boxed.Boolean.False;

    public override object ProvideValue(
        IServiceProvider serviceProvider)
        => this;
}
